using System;

namespace PELMEDEX.Ion.Serialization
{
    /// <summary>
    ///   Base class for all exceptions in the Ion Serialization Library.
    /// </summary>
    public class SerializeException : Exception
    {
        /// <summary>
        ///   Constructor, setting the exception message to the given string.
        /// </summary>
        public SerializeException(string str) : base(str) {}
    }

    #region MarkerException and derivatives

    /// <summary>
    ///   Base class for marker exceptions in the Ion Serialization Library.
    /// </summary>
    public class MarkerException : SerializeException
    {
        /// <summary>
        ///   Constructor, setting the exception message to the given string.
        /// </summary>
        public MarkerException(string str) : base(str) {}
    }

    /// <summary>
    ///   A marker could not be closed due to the marker stack
    ///   being empty.
    /// </summary>
    public class MarkerNestingException : MarkerException
    {
        /// <summary>
        ///   Constructor, setting the exception message to the given string.
        /// </summary>
        public MarkerNestingException(string str) : base(str) {}
    }

    #endregion

    #region SequenceException and derivatives

    /// <summary>
    ///   Base class for sequence exceptions in the Ion Serialization Library.
    /// </summary>
    public class SequenceException : SerializeException
    {
        /// <summary>
        ///   Constructor, setting the exception message to the given string.
        /// </summary>
        public SequenceException(string str) : base(str) {}
    }

    /// <summary>
    ///   A sequence could not be closed due to the sequence stack
    ///   being empty.
    /// </summary>
    public class SequenceNestingException : SequenceException
    {
        /// <summary>
        ///   Constructor, setting the exception message to the given string.
        /// </summary>
        public SequenceNestingException(string str) : base(str) {}
    }

    /// <summary>
    ///   binary[] (and similar) serialize operation attempted with rank 
    ///   not equal to 1, or length not equal to 2*element_count
    /// </summary>
    public class SequenceElementCountException : SequenceException
    {
        /// <summary>
        ///   Constructor, setting the exception message to the given string.
        /// </summary>
        public SequenceElementCountException(string str) : base(str) {}
    }

    #endregion

    #region WriterClosedException

    /// <summary>
    ///   Attempt made to call a Write method on a closed Writer.
    /// </summary>
    public class WriterClosedException : SerializeException
    {
        /// <summary>
        ///   Constructor, setting the exception message to "Cannot write to
        ///   Writer, it has already been closed".
        /// </summary>
        public WriterClosedException()
            : base("Cannot write to Writer, it has already been closed") {}
    }

    #endregion

    #region ReaderClosedExceptions

    /// <summary>
    ///   Attempt made to call a Read method on a closed Reader.
    /// </summary>
    public class ReaderClosedException : SerializeException
    {
        /// <summary>
        ///   Constructor, setting the exception message to "Cannot read from
        ///   Reader, it has already been closed".
        /// </summary>
        public ReaderClosedException()
            : base("Cannot read from Reader, it has already been closed") {}
    }

    #endregion

    #region ReaderEofException

    /// <summary>
    ///   Attempt made to read past the end of the data stream.
    /// </summary>
    public class ReaderEofException : SerializeException
    {
        /// <summary>
        ///   Constructor, setting the exception message to the given string.
        /// </summary>
        public ReaderEofException(string str) : base(str) {}
    }

    #endregion

    #region ReaderDataTypeException

    /// <summary>
    ///   Data read from the data stream does not match its expected type.
    /// </summary>
    public class ReaderDataTypeMismatchException : SerializeException
    {
        /// <summary>
        ///   Constructor, setting the exception message to the given string.
        /// </summary>
        public ReaderDataTypeMismatchException(string str) : base(str) {}
    }

    #endregion

    #region ReaderDataRangeException

    /// <summary>
    ///   Data read from the data stream lies outside its expected
    ///   range of values.
    /// </summary>
    public class ReaderDataRangeException : SerializeException
    {
        /// <summary>
        ///   Constructor, setting the exception message to the given string.
        /// </summary>
        public ReaderDataRangeException(string str) : base(str) {}
    }

    #endregion

    #region ReaderBase64DataException

    /// <summary>
    ///   Data read from the data stream is not valid Base64.
    /// </summary>
    public class ReaderBase64DataException : SerializeException
    {
        /// <summary>
        ///   Constructor, setting the exception message to the given string.
        /// </summary>
        public ReaderBase64DataException(string str) : base(str) {}
    }

    #endregion

    #region ReaderUTF8DataException

    /// <summary>
    ///   Data read from the data stream contains an invalid UTF8 sequence.
    /// </summary>
    public class ReaderUTF8DataException : SerializeException
    {
        /// <summary>
        ///   Constructor, setting the exception message to the given string.
        /// </summary>
        public ReaderUTF8DataException(string str) : base(str) {}
    }

    #endregion

    #region ReaderSyntaxException

    /// <summary>
    ///   A syntax error was found in the data stream.
    /// </summary>
    public class ReaderSyntaxException : SerializeException
    {
        /// <summary>
        ///   Constructor, setting the exception message to the given string.
        /// </summary>
        public ReaderSyntaxException(string str) : base(str) {}
    }

    #endregion
}
