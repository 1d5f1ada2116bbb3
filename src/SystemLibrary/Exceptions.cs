using System;

namespace QWPlatform.SystemLibrary
{
    /// <summary>
    /// A failed database call; the SQL text or table name it concerned is part of the message.
    /// </summary>
    public class DataAccessException : Exception
    {
        public DataAccessException(string message, string sqlOrTable, Exception innerException)
            : base(message + ": " + sqlOrTable, innerException)
        {
        }
    }

    /// <summary>
    /// A column used where the builder does not allow it; the context is part of the message.
    /// </summary>
    public class DataColumnException : Exception
    {
        public DataColumnException(string message, string context, Exception innerException)
            : base(message + ": " + context, innerException)
        {
        }
    }
}

namespace QWPlatform.SystemLibrary.CustomException
{
    /// <summary>
    /// An argument that cannot be used; the context names the operation.
    /// </summary>
    public class ArgsException : Exception
    {
        public ArgsException(string message, string context)
            : base(message + ": " + context)
        {
        }
    }
}
