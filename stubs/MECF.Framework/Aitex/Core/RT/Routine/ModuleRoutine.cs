// Stands in for the vendor framework's ModuleRoutine (Aitex.Core.RT.Routine): numbered steps that Monitor() replays every tick, skipping those done.
using System;
using System.Collections.Generic;
using Aitex.Core.RT.Event;
using Aitex.Core.Util;

namespace Aitex.Core.RT.Routine
{
    /// <summary>
    /// Each step helper takes the step's id. A step that is done returns (false, DONE) at once, so the next
    /// one runs; Item1 true means the caller must stop this tick (RUN) or fail (FAIL, TIMEOUT).
    /// Reset() forgets every done step.
    /// </summary>
    public class ModuleRoutine
    {
        private readonly List<int> _done = new List<int>();
        private readonly DeviceTimer _stepTimer = new DeviceTimer();
        private int _activeStep = -1;
        private int _loopStep = -1;
        private int _loopCount;

        /// <summary>Milliseconds since Reset().</summary>
        protected DeviceTimer counter = new DeviceTimer();

        /// <summary>A timer the routines start and read themselves.</summary>
        protected DeviceTimer delayTimer = new DeviceTimer();

        public string Module { get; set; }

        public string Name { get; set; }

        /// <summary>The loop pass in progress, from 0.</summary>
        public int LoopCounter { get; private set; }

        /// <summary>Seconds since the running step started.</summary>
        public double Elapsed => _stepTimer.GetElapseTime() / 1000;

        public void Reset()
        {
            _done.Clear();
            _activeStep = -1;
            _loopStep = -1;
            LoopCounter = 0;
            counter.Start(0);
        }

        public void Notify(string message)
        {
            EV.PostInfoLog(Module, $"{Name}: {message}");
        }

        /// <summary>A routine that stops fails: an alarm of its module (RouteManager hands a chamber's alarms to its entity, which goes to Error).</summary>
        public void Stop(string message)
        {
            EV.PostAlarmLog(Module, $"{Name}: {message}");
        }

        /// <summary>The first call runs execute (false: FAIL); later calls run check: true ends the step, past timeoutMs it is TIMEOUT.</summary>
        public Tuple<bool, Result> ExecuteAndWait(int id, Func<bool> execute, Func<bool> check, double timeoutMs = int.MaxValue)
        {
            if (_done.Contains(id))
                return Tuple.Create(false, Result.DONE);
            if (_activeStep != id)
            {
                if (!execute())
                    return Tuple.Create(true, Result.FAIL);
                _activeStep = id;
                _stepTimer.Start(timeoutMs);
                return Tuple.Create(true, Result.RUN);
            }
            if (check())
                return Done(id);
            if (_stepTimer.GetElapseTime() > timeoutMs)
                return Tuple.Create(true, Result.TIMEOUT);
            return Tuple.Create(true, Result.RUN);
        }

        /// <summary>Runs action and ends the step in the same call.</summary>
        public Tuple<bool, Result> Execute(int id, Func<bool> action)
        {
            if (_done.Contains(id))
                return Tuple.Create(false, Result.DONE);
            if (!action())
                return Tuple.Create(true, Result.FAIL);
            return Done(id);
        }

        /// <summary>Runs action once, then waits delayMs.</summary>
        public Tuple<bool, Result> Delay(int id, Func<bool> action, double delayMs)
        {
            if (_done.Contains(id))
                return Tuple.Create(false, Result.DONE);
            if (_activeStep != id)
            {
                if (!action())
                    return Tuple.Create(true, Result.FAIL);
                _activeStep = id;
                _stepTimer.Start(delayMs);
            }
            if (_stepTimer.GetElapseTime() >= delayMs)
                return Done(id);
            return Tuple.Create(true, Result.RUN);
        }

        /// <summary>Waits the given seconds; throws RoutineBreakException until then.</summary>
        public void TimeDelay(int id, double seconds)
        {
            if (_done.Contains(id))
                return;
            if (_activeStep != id)
            {
                Notify($"Delay {seconds} seconds");
                _activeStep = id;
                _stepTimer.Start(seconds * 1000);
            }
            if (_stepTimer.GetElapseTime() >= seconds * 1000)
            {
                Done(id);
                return;
            }
            throw new RoutineBreakException();
        }

        /// <summary>Opens a loop of count passes; the steps up to EndLoop run again on each pass. Goes on in the same call.</summary>
        public Tuple<bool, Result> Loop(int id, Func<bool> action, int count)
        {
            if (_done.Contains(id))
                return Tuple.Create(false, Result.DONE);
            if (_loopStep != id)
            {
                _loopStep = id;
                _loopCount = count;
                LoopCounter = 0;
            }
            if (!action())
                return Tuple.Create(true, Result.FAIL);
            return Done(id);
        }

        /// <summary>Before the last pass forgets the loop's done steps and returns (true, RUN); after it ends the step.</summary>
        public Tuple<bool, Result> EndLoop(int id, Func<bool> action)
        {
            if (_done.Contains(id))
                return Tuple.Create(false, Result.DONE);
            if (!action())
                return Tuple.Create(true, Result.FAIL);
            if (LoopCounter + 1 < _loopCount)
            {
                LoopCounter++;
                int start = _done.IndexOf(_loopStep);
                if (start >= 0)
                    _done.RemoveRange(start, _done.Count - start);
                _activeStep = -1;
                return Tuple.Create(true, Result.RUN);
            }
            _loopStep = -1;
            return Done(id);
        }

        /// <summary>Starts routine, then monitors it each tick: RUN throws RoutineBreakException, DONE ends the step, anything else throws RoutineFaildException.</summary>
        public void ExecuteRoutine(int id, IRoutine routine)
        {
            if (_done.Contains(id))
                return;
            Result result;
            if (_activeStep != id)
            {
                _activeStep = id;
                result = routine.Start();
            }
            else
            {
                result = routine.Monitor();
            }
            if (result == Result.RUN)
                throw new RoutineBreakException();
            if (result != Result.DONE)
                throw new RoutineFaildException();
            Done(id);
        }

        private Tuple<bool, Result> Done(int id)
        {
            _done.Add(id);
            _activeStep = -1;
            return Tuple.Create(false, Result.DONE);
        }
    }
}
