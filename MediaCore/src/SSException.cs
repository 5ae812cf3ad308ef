using System;

namespace MediaCore.MediaViewer
{
    public enum SSExceptionCode
    {
        InvalidArgument
    }

    /// <summary>
    /// An error of the media viewer code, with a code saying what kind it is.
    /// </summary>
    public class SSException : Exception
    {
        public SSException(SSExceptionCode code, string message) : base(message)
        {
            Code = code;
        }

        public SSExceptionCode Code { get; private set; }
    }
}
