// Stands in for the vendor framework's operation centre (Aitex.Core.RT.OperationCenter): OP runs named operations after their interlock checks.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Aitex.Core.RT.Log;
using Aitex.Core.Util;
using MECF.Framework.Common.OperationCenter;

namespace Aitex.Core.RT.OperationCenter
{
    public delegate bool OperationFunction(out string reason, int time, object[] param);

    public static class OP
    {
        public static void Subscribe(string name, Func<string, object[], bool> function)
        {
            Singleton<OperationManager>.Instance.Subscribe(name, (out string reason, int time, object[] param) =>
            {
                reason = string.Empty;
                return function(name, param);
            });
        }

        public static void Subscribe(string name, OperationFunction function)
        {
            Singleton<OperationManager>.Instance.Subscribe(name, function);
        }

        /// <summary>False, with the reason, for an operation nobody subscribed or one that a check added with AddCheck refuses.</summary>
        public static bool CanDoOperation(string name, out string reason, params object[] args)
        {
            return Singleton<OperationManager>.Instance.CanDo(name, out reason, args);
        }

        public static bool DoOperation(string name, out string reason, int time, params object[] args)
        {
            return Singleton<OperationManager>.Instance.Do(name, out reason, time, args);
        }

        public static void AddCheck(string name, IInterlockChecker checker)
        {
            Singleton<OperationManager>.Instance.AddCheck(name, checker);
        }
    }

    public class OperationManager
    {
        private readonly ConcurrentDictionary<string, OperationFunction> _operations = new ConcurrentDictionary<string, OperationFunction>();
        private readonly ConcurrentDictionary<string, List<IInterlockChecker>> _checks = new ConcurrentDictionary<string, List<IInterlockChecker>>();

        /// <summary>The table is ready once the manager exists; a later subscription of a name replaces the earlier one.</summary>
        public void Initialize()
        {
        }

        internal void Subscribe(string name, OperationFunction function)
        {
            _operations[name] = function;
        }

        internal bool IsSubscribed(string name)
        {
            return _operations.ContainsKey(name);
        }

        internal void AddCheck(string name, IInterlockChecker checker)
        {
            List<IInterlockChecker> list = _checks.GetOrAdd(name, _ => new List<IInterlockChecker>());
            lock (list)
                list.Add(checker);
        }

        internal bool CanDo(string name, out string reason, object[] args)
        {
            if (!_operations.ContainsKey(name))
            {
                reason = $"{name} is not a known operation";
                return false;
            }
            if (_checks.TryGetValue(name, out List<IInterlockChecker> list))
            {
                lock (list)
                {
                    foreach (IInterlockChecker checker in list)
                    {
                        if (!checker.CanDo(out reason, args))
                            return false;
                    }
                }
            }
            reason = string.Empty;
            return true;
        }

        internal bool Do(string name, out string reason, int time, object[] args)
        {
            if (!CanDo(name, out reason, args))
            {
                LOG.Write($"Operation {name} refused: {reason}");
                return false;
            }
            LOG.Info($"Operation {name} {string.Join(" ", args ?? new object[0])}");
            try
            {
                return _operations[name](out reason, time, args);
            }
            catch (Exception ex)
            {
                LOG.Write(ex, $"Operation {name}");
                reason = ex.Message;
                return false;
            }
        }
    }
}
