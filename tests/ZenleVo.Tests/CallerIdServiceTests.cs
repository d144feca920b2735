/*
 * Tests CallerIdService against a fake modem: socat joins two pseudo-terminals, linked as app and
 * modem in a fresh temp folder. The service opens app and the test writes into modem. Each test
 * gets its own instance, socat process and folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;
using ZenleVo.Services;

namespace ZenleVo.Tests
{
    // The caller-ID modem is one end of a pseudo-terminal pair made by socat; the service reads the other.
    public sealed class CallerIdServiceTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("zenlevo-modem-").FullName;
        private readonly Process _socat;
        private readonly CallerIdService _callerId = new CallerIdService();

        public CallerIdServiceTests()
        {
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={_folder}/app pty,raw,echo=0,link={_folder}/modem");
            // Polls for both links for up to 100 × 50 ms = 5 s; a timeout does not fail here, only
            // the later asserts do.
            for (int i = 0; i < 100 && !(File.Exists($"{_folder}/app") && File.Exists($"{_folder}/modem")); i++)
                Thread.Sleep(50);
        }

        public void Dispose()
        {
            // Runs even when the test has already stopped listening or never started, so
            // StopListening is expected to tolerate both.
            _callerId.StopListening();
            _socat.Kill();
            _socat.WaitForExit();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void NumberFromTheModemIsRaised()
        {
            string? received = null;
            using var arrived = new ManualResetEventSlim();
            _callerId.CallerIdReceived += (_, e) => { received = e.PhoneNumber; arrived.Set(); };

            _callerId.StartListening($"{_folder}/app");
            Assert.True(_callerId.IsActive);
            // The number arrives in two chunks 300 ms apart; the test expects a single event
            // carrying both parts joined, once \r\n comes.
            File.WriteAllText($"{_folder}/modem", "0532");
            Thread.Sleep(300);
            File.WriteAllText($"{_folder}/modem", "1234567\r\n");

            Assert.True(arrived.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal("05321234567", received);
            _callerId.StopListening();
            Assert.False(_callerId.IsActive);
        }

        [Fact]
        public void MissingPortLeavesServiceInactive()
        {
            _callerId.StartListening($"{_folder}/COM3");
            Assert.False(_callerId.IsActive);
        }
    }
}
