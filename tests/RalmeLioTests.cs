using System;
using System.IO;
using Xunit;

namespace RalmeLio.Tests
{
    public class RalmeLioTests
    {
        static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        [Fact]
        public void GetMd5GivesUpperHexOfFile()
        {
            string file = Path.Combine(NewFolder(), "hello.txt");
            File.WriteAllText(file, "hello\n");
            Assert.Equal("B1946AC92492D2347C6235B4D2611184", new RalmeLio("http://127.0.0.1/").GetMd5(file));
        }
    }
}
