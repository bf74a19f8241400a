/*
 * Method decorator that logs the start, end and duration of each decorated command through
 * Serilog's static logger. The decorator library calls Init with the target method, then OnEntry,
 * then OnExit or OnException. Init must come first because OnEntry reads the stored method, and
 * OnEntry must precede the others because they stop its stopwatch.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using MethodDecorator.Fody.Interfaces;
using Serilog;

namespace CircuitTools.Logging
{
    /// <summary>
    /// https://github.com/Fody/MethodDecorator
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Assembly | AttributeTargets.Module)]
    public class LogCommandAttribute : Attribute, IMethodDecorator
    {
        private Stopwatch _stopwatch;
        private MethodBase _method;

        public LogCommandAttribute()
        {
        }


        public void Init(object instance, MethodBase method, object[] args)
        {
            _method = method;
        }

        public void OnEntry()
        {
            _stopwatch = Stopwatch.StartNew();
            Serilog.Log.Information("Start Command: {Method}", _method.Name);
        }

        public void OnExit()
        {
            _stopwatch.Stop();
            // The elapsed time is logged in whole milliseconds.
            Serilog.Log.Information("End Command, Duration in ms: {Method}. {ExecutionTime}", _method.Name,
                _stopwatch.ElapsedMilliseconds);
        }

        public void OnException(Exception exception)
        {
            _stopwatch.Stop();
            Serilog.Log.Error(exception, "Exception occured: {Method}. {ExecutionTime}", _method.Name,
                _stopwatch.ElapsedMilliseconds);
        }
    }
}
