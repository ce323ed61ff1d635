/*
 * Singleton that holds one parameterless callback; OnTopApChangedNumChanged runs it, so
 * registration must come first, and each new registration replaces the previous one.
 */
using Logging;
using System;
using static Logging.Logger;

namespace PowerPredictLib.Helper
{
    public class TopApHelper
    {
        private Action _action;
        public static TopApHelper Instance { get; } = new TopApHelper();

        public void RegistApChangedNumChanged(Action action)
        {
            _action = action;
        }

        public void OnTopApChangedNumChanged()
        {
            _action.Invoke();
        }
    }
}
