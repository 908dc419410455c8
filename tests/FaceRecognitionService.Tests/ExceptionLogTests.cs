using System;
using System.IO;
using Xunit;

namespace FaceRecognitionService.Tests
{
    public class ExceptionLogTests
    {
        /// <summary>
        /// The service starts even when its exception log cannot be opened (here a folder stands in
        /// its place), and logging an error then is quietly skipped.
        /// </summary>
        [Fact]
        public void LogWithoutItsFileIgnoresExceptions()
        {
            string path = Path.Combine(Common.GetProgramDataPath(), "Exception.log");
            bool existed = File.Exists(path);
            if (existed)
                File.Move(path, path + ".kept");
            Directory.CreateDirectory(path);
            try
            {
                new ExceptionLog().LogException(new ApplicationException("lost"));
            }
            finally
            {
                Directory.Delete(path);
                if (existed)
                    File.Move(path + ".kept", path);
            }
        }
    }
}
