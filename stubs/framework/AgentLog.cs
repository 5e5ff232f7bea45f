// Stand-in for the agent framework's logger: every call is handed on to log4net.
using System;

using log4net;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The agent's logger, made from the log4net logger that does the writing.
    /// </summary>
    public class AgentLog
    {
        private ILog _Log;

        public AgentLog(ILog log)
        {
            _Log = log;
        }

        public Boolean IsDebugEnabled
        {
            get
            {
                return _Log.IsDebugEnabled;
            }
        }

        public Boolean IsInfoEnabled
        {
            get
            {
                return _Log.IsInfoEnabled;
            }
        }

        public Boolean IsWarnEnabled
        {
            get
            {
                return _Log.IsWarnEnabled;
            }
        }

        public Boolean IsErrorEnabled
        {
            get
            {
                return _Log.IsErrorEnabled;
            }
        }

        public void Debug(Object message)
        {
            _Log.Debug(message);
        }

        public void DebugFormat(String format, params Object[] args)
        {
            _Log.DebugFormat(format, args);
        }

        public void Info(Object message)
        {
            _Log.Info(message);
        }

        public void InfoFormat(String format, params Object[] args)
        {
            _Log.InfoFormat(format, args);
        }

        public void Warn(Object message)
        {
            _Log.Warn(message);
        }

        public void Error(Object message)
        {
            _Log.Error(message);
        }

        public void ErrorFormat(String format, params Object[] args)
        {
            _Log.ErrorFormat(format, args);
        }
    }
}
