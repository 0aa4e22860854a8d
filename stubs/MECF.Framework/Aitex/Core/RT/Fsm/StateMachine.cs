// Stands in for the vendor framework's state machine (Aitex.Core.RT.Fsm): one thread per entity runs its queued messages and a TIMER message every interval.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Aitex.Core.RT.Log;

namespace Aitex.Core.RT.Fsm
{
    public class StateMachine
    {
        private class Route
        {
            public Func<object[], bool> Function;
            public int Next;
        }

        private readonly Dictionary<int, Dictionary<int, Route>> _transitions = new Dictionary<int, Dictionary<int, Route>>();
        private readonly Dictionary<int, Route> _anyState = new Dictionary<int, Route>();
        private readonly Dictionary<int, Func<object[], bool>> _enter = new Dictionary<int, Func<object[], bool>>();
        private readonly Dictionary<int, Func<object[], bool>> _exit = new Dictionary<int, Func<object[], bool>>();
        private readonly ConcurrentDictionary<int, string> _stateNames = new ConcurrentDictionary<int, string>();
        private readonly ConcurrentDictionary<int, string> _msgNames = new ConcurrentDictionary<int, string>();
        private readonly BlockingCollection<Tuple<int, object[]>> _queue = new BlockingCollection<Tuple<int, object[]>>();
        private readonly ConcurrentDictionary<int, int> _pending = new ConcurrentDictionary<int, int>();
        private readonly Stopwatch _stateTimer = Stopwatch.StartNew();
        private readonly int _intervalMs;
        private volatile int _state;
        private volatile bool _stop;
        private Thread _thread;

        public StateMachine(string name, int initState, int intervalMs)
        {
            Name = name;
            _state = initState;
            _intervalMs = intervalMs;
        }

        public string Name { get; }

        public int State => _state;

        public int PrevState { get; private set; }

        /// <summary>The message handled last, FSM_MSG.TIMER included.</summary>
        public int LastMsg { get; private set; }

        /// <summary>Milliseconds since the machine entered its state.</summary>
        public int ElapsedTime => (int)_stateTimer.ElapsedMilliseconds;

        public void PostMsg(int msg, params object[] args)
        {
            _pending.AddOrUpdate(msg, 1, (key, count) => count + 1);
            _queue.Add(Tuple.Create(msg, args));
        }

        /// <summary>True when no posted msg waits or runs.</summary>
        public bool CheckExecuted(int msg)
        {
            return !_pending.TryGetValue(msg, out int count) || count == 0;
        }

        public bool FindTransition(int state, int msg)
        {
            return _anyState.ContainsKey(msg) || (_transitions.TryGetValue(state, out var table) && table.ContainsKey(msg));
        }

        public void MapState(int state, string name)
        {
            _stateNames[state] = name;
        }

        public void MapMessage(int msg, string name)
        {
            _msgNames[msg] = name;
        }

        internal void AddTransition(int state, int msg, Func<object[], bool> function, int next)
        {
            if (!_transitions.TryGetValue(state, out var table))
                _transitions[state] = table = new Dictionary<int, Route>();
            table[msg] = new Route { Function = function, Next = next };
        }

        internal void AddAnyStateTransition(int msg, Func<object[], bool> function, int next)
        {
            _anyState[msg] = new Route { Function = function, Next = next };
        }

        internal void AddEnterExit(int state, Func<object[], bool> enter, Func<object[], bool> exit)
        {
            _enter[state] = enter;
            _exit[state] = exit;
        }

        internal void Start()
        {
            if (_thread != null)
                return;
            _stop = false;
            _thread = new Thread(Run) { Name = Name, IsBackground = true };
            _thread.Start();
        }

        internal void Stop()
        {
            _stop = true;
            Thread thread = _thread;
            _thread = null;
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join(5000);
        }

        private void Run()
        {
            Stopwatch clock = Stopwatch.StartNew();
            long nextTimer = _intervalMs;
            while (!_stop)
            {
                int wait = (int)Math.Max(0, nextTimer - clock.ElapsedMilliseconds);
                if (_queue.TryTake(out var item, wait))
                {
                    try
                    {
                        Handle(item.Item1, item.Item2);
                    }
                    finally
                    {
                        _pending.AddOrUpdate(item.Item1, 0, (key, count) => count - 1);
                    }
                }
                if (clock.ElapsedMilliseconds >= nextTimer)
                {
                    Handle((int)FSM_MSG.TIMER, new object[0]);
                    nextTimer = clock.ElapsedMilliseconds + _intervalMs;
                }
            }
        }

        private void Handle(int msg, object[] args)
        {
            LastMsg = msg;
            Route route = null;
            if (!(_transitions.TryGetValue(_state, out var table) && table.TryGetValue(msg, out route)))
                _anyState.TryGetValue(msg, out route);
            if (route == null)
                return;

            if (!Call(route.Function, args, msg) || route.Next == (int)FSM_STATE.SAME || route.Next == _state)
                return;

            int from = _state;
            if (_exit.TryGetValue(from, out var exit))
                Call(exit, args, msg);
            PrevState = from;
            _state = route.Next;
            _stateTimer.Restart();
            LOG.Info($"{Name}: {StateName(from)} -> {StateName(_state)} on {MsgName(msg)}");
            if (_enter.TryGetValue(_state, out var enter))
                Call(enter, args, msg);
        }

        /// <summary>A missing function counts as true; an exception is logged and counts as false.</summary>
        private bool Call(Func<object[], bool> function, object[] args, int msg)
        {
            if (function == null)
                return true;
            try
            {
                return function(args);
            }
            catch (Exception ex)
            {
                LOG.Write(ex, $"{Name}: {StateName(_state)} on {MsgName(msg)}");
                return false;
            }
        }

        private string StateName(int state)
        {
            return _stateNames.TryGetValue(state, out string name) ? name : state.ToString();
        }

        private string MsgName(int msg)
        {
            if (_msgNames.TryGetValue(msg, out string name))
                return name;
            return Enum.IsDefined(typeof(FSM_MSG), msg) ? ((FSM_MSG)msg).ToString() : msg.ToString();
        }
    }

    public class StateMachine<T> : StateMachine
    {
        public StateMachine(string name, int initState, int intervalMs) : base(name, initState, intervalMs)
        {
        }
    }
}
