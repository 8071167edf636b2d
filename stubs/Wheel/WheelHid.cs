// Stand-in for HidSharp's view of a wheel on USB (no wheel is attached here): a DeviceList installed as
// DeviceList.Local, one HidDevice per interface of the wheel (with its raw report descriptor) and the HidStream
// that carries reports to and from the Wheel. Reads wait for a reply up to ReadTimeout (3 s by default, as
// HidSharp's) and then throw TimeoutException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using HidSharp;
using HidSharp.Reports;

namespace DRADARIO.Stubs
{
    internal sealed class WheelDeviceList : DeviceList
    {
        private readonly HidDevice[] _devices;

        private WheelDeviceList(HidDevice[] devices) => _devices = devices;

        public override IEnumerable<Device> GetAllDevices() => _devices;
        public override bool AreDriversBeingInstalled => false;

        /// <summary>DeviceList.Local has no public setter.</summary>
        internal static void Install(params HidDevice[] devices) =>
            typeof(DeviceList).GetProperty(nameof(Local)).GetSetMethod(true).Invoke(null, new object[] { new WheelDeviceList(devices) });
    }

    internal sealed class WheelInterface : HidDevice
    {
        /// <summary>Usage page 0xFF00, usage 0x77: report 0x78 in and out and report 0x68 out, 63 data bytes each.</summary>
        internal static readonly byte[] VendorDescriptor =
        {
            0x06, 0x00, 0xFF, 0x09, 0x77, 0xA1, 0x01,       // usage page 0xFF00, usage 0x77, application collection
            0x15, 0x00, 0x26, 0xFF, 0x00, 0x75, 0x08, 0x95, 0x3F, // bytes 0..255, 63 of them
            0x85, 0x78, 0x09, 0x78, 0x81, 0x02, 0x09, 0x78, 0x91, 0x02, // report 0x78: input, output
            0x85, 0x68, 0x09, 0x68, 0x91, 0x02,             // report 0x68: output
            0xC0
        };

        /// <summary>Generic desktop game pad with 16 buttons.</summary>
        internal static readonly byte[] GamePadDescriptor =
        {
            0x05, 0x01, 0x09, 0x05, 0xA1, 0x01,
            0x05, 0x09, 0x19, 0x01, 0x29, 0x10, 0x15, 0x00, 0x25, 0x01, 0x75, 0x01, 0x95, 0x10, 0x81, 0x02,
            0xC0
        };

        private readonly Wheel _wheel;
        private readonly byte[] _descriptor;
        private readonly bool _vendor;

        internal WheelInterface(Wheel wheel, byte[] descriptor, bool vendor)
        {
            _wheel = wheel;
            _descriptor = descriptor;
            _vendor = vendor;
        }

        public override int VendorID => Wheel.VendorId;
        public override int ProductID => _wheel.ProductId;
        public override int ReleaseNumberBcd => 0x0100;
        public override string DevicePath => $"standin:{VendorID:x4}:{ProductID:x4}:{(_vendor ? "vendor" : "gamepad")}";
        public override string GetFileSystemName() => DevicePath;
        public override string GetSerialNumber(GetStringFlags flags) => _wheel.SerialNumber ?? base.GetSerialNumber(flags);
        public override byte[] GetRawReportDescriptor() => (byte[])_descriptor.Clone();
        public override int GetMaxInputReportLength() => GetReportDescriptor().MaxInputReportLength;
        public override int GetMaxOutputReportLength() => GetReportDescriptor().MaxOutputReportLength;
        public override int GetMaxFeatureReportLength() => GetReportDescriptor().MaxFeatureReportLength;

        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig)
        {
            if (_vendor) _wheel.IsOpen = true;
            return new WheelStream(this, _vendor ? _wheel : null);
        }
    }

    internal sealed class WheelStream : HidStream
    {
        private readonly Wheel _wheel;
        private readonly Queue<byte[]> _input = new Queue<byte[]>();

        internal WheelStream(HidDevice device, Wheel wheel) : base(device) => _wheel = wheel;

        public override int ReadTimeout { get; set; }
        public override int WriteTimeout { get; set; }

        /// <summary>Hands the report to the wheel; its reply, if any, is the next input report.</summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!Device.GetReportDescriptor().TryGetReport(ReportType.Output, buffer[offset], out _))
                throw new IOException($"The interface has no output report 0x{buffer[offset]:X2}.");
            var report = new byte[64];
            Array.Copy(buffer, offset, report, 0, Math.Min(count, report.Length));
            var reply = _wheel.Answer(report);
            if (reply == null) return;
            lock (_input)
            {
                _input.Enqueue(reply);
                Monitor.Pulse(_input);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (_input)
            {
                while (_input.Count == 0)
                    if (!Monitor.Wait(_input, ReadTimeout)) throw new TimeoutException();
                var reply = _input.Dequeue();
                count = Math.Min(count, reply.Length);
                Array.Copy(reply, 0, buffer, offset, count);
                return count;
            }
        }

        public override void GetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void SetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void OnClosed()
        {
            if (_wheel != null) _wheel.IsOpen = false;
            base.OnClosed();
        }
    }
}
