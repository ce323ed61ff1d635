/*
 * Singleton that holds one registered callback supplying a parameter dictionary; RegistGaCollector
 * must run before CollectSpecialGaParam, and each registration replaces the previous one.
 */
using Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using static Logging.Logger;

namespace PowerPredictLib.Helper
{
    public class GaParamHelper
    {
        private Func<Dictionary<string, object>> _func;
        public static GaParamHelper Instance { get; } = new GaParamHelper();

        public void RegistGaCollector(Func<Dictionary<string, object>> func)
        {
            _func = func;
        }

        public Dictionary<string, object> CollectSpecialGaParam()
        {
            return _func.Invoke();
        }
    }
}
