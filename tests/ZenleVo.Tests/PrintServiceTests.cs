/*
 * Checks PrintService.SendBase64ToPrinter with the spool pointed at a fresh temp directory holding
 * one empty printer file, Mutfak, whose bytes afterwards show exactly what was sent.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;
using ZenleVo.Services;

namespace ZenleVo.Tests
{
    // Runs against the spooler's stand-in, stubs/winspool.c, whose printers are the files in ZENLEVO_SPOOL.
    public sealed class PrintServiceTests : IDisposable
    {
        /// <summary>
        /// Uses libc's setenv because on Unix Environment.SetEnvironmentVariable changes only
        /// .NET's own copy, which native code does not see.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        private readonly string _spool = Directory.CreateTempSubdirectory("zenlevo-spool-").FullName;
        private readonly string _printer;

        public PrintServiceTests()
        {
            setenv("ZENLEVO_SPOOL", _spool, 1);
            _printer = Path.Combine(_spool, "Mutfak");
            File.WriteAllBytes(_printer, Array.Empty<byte>());
        }

        public void Dispose() => Directory.Delete(_spool, true);

        [Fact]
        public void Base64ReceiptReachesThePrinterRaw()
        {
            // Includes control bytes and a trailing NUL, so the file must match byte for byte, not
            // as text.
            var receipt = Encoding.ASCII.GetBytes("\x1b@Adisyon #42\nLahmacun x2  240.50\n\x1dV\x00");

            Assert.True(PrintService.SendBase64ToPrinter("Mutfak", Convert.ToBase64String(receipt)));
            Assert.Equal(receipt, File.ReadAllBytes(_printer));
        }

        [Fact]
        public void BadPayloadOrUnknownPrinterFails()
        {
            // The spaces and '!' make this invalid Base64, and the printer file must stay empty
            // afterwards.
            Assert.False(PrintService.SendBase64ToPrinter("Mutfak", "not base64!"));
            Assert.Empty(File.ReadAllBytes(_printer));
            Assert.False(PrintService.SendBase64ToPrinter("Bar", Convert.ToBase64String(new byte[] { 0x1b, 0x40 })));
        }
    }
}
