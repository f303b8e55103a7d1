using System;

namespace win_postdwgexport
{
    /// <summary>
    /// Wird geworfen, wenn die XML-Planvorlage einen Plan, ein Element oder eine Schraffur-ID nicht enthält.
    /// </summary>
    public class InvalidMappingFileException : Exception
    {
        public InvalidMappingFileException(string message) : base(message)
        {
        }
    }
}
