/*
 * Reads caller-ID lines from a serial port and raises CallerIdReceived for each non-empty line.
 * StartListening opens the port and hooks DataReceived. Incoming text builds up in _pending until
 * a CR or LF ends a line, and StopListening resets both the port and that buffer.
 */
using System;
using System.IO.Ports;

namespace ZenleVo.Services
{
    public class CallerIdEventArgs : EventArgs
    {
        public string PhoneNumber { get; }
        public DateTime Timestamp { get; }

        public CallerIdEventArgs(string phoneNumber)
        {
            PhoneNumber = phoneNumber;
            Timestamp = DateTime.Now;
        }
    }

    public class CallerIdService
    {
        private SerialPort? _serialPort;
        private bool _isActive = false;
        private string _pending = string.Empty;

        public event EventHandler<CallerIdEventArgs>? CallerIdReceived;

        public bool IsActive => _isActive;

        public void StartListening(string portName, int baudRate = 9600)
        {
            // Closes a previously opened port first, so repeated starts do not leave a second port
            // and handler running.
            StopListening();
            try
            {
                _serialPort = new SerialPort(portName, baudRate);
                _serialPort.DataReceived += SerialPort_DataReceived;
                _serialPort.Open();
                _isActive = true;
            }
            catch (Exception)
            {
                // Silent fallback
                _serialPort?.Dispose();
                // On failure, such as a missing port, IsActive stays false and no exception
                // reaches the caller.
                _serialPort = null;
            }
        }

        public void StopListening()
        {
            if (_serialPort != null && _serialPort.IsOpen)
            {
                _serialPort.Close();
                _serialPort.Dispose();
                _serialPort = null;
            }
            _isActive = false;
            _pending = string.Empty;
        }

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // SerialPort raises DataReceived on a background thread, so CallerIdReceived handlers
            // run off the UI thread.
            if (_serialPort == null) return;
            try
            {
                // A message may come in pieces: only lines the modem has ended are parsed
                _pending += _serialPort.ReadExisting();
                int end;
                // Example: chunk 555 stays pending; then chunk 1234 plus CR LF emits 5551234. The
                // LF left over yields an empty line, which is skipped.
                while ((end = _pending.IndexOfAny(new[] { '\r', '\n' })) >= 0)
                {
                    var incomingData = _pending.Substring(0, end);
                    _pending = _pending.Substring(end + 1);
                    var phoneNumber = ParsePhoneNumber(incomingData);
                    if (!string.IsNullOrEmpty(phoneNumber))
                    {
                        OnCallerIdReceived(phoneNumber);
                    }
                }
            }
            catch (Exception)
            {
                // Silent fallback
            }
        }

        private string ParsePhoneNumber(string rawData)
        {
            // A simple protocol-free parser returning the trimmed string
            return rawData.Trim();
        }

        protected virtual void OnCallerIdReceived(string phoneNumber)
        {
            CallerIdReceived?.Invoke(this, new CallerIdEventArgs(phoneNumber));
        }
    }
}
