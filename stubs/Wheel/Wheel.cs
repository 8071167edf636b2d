// Stand-in for a DRADARIO wheel (VID 0x1FC9, either PID; no wheel is attached here): the state the wheel keeps and
// its answers to the vendor reports of the wheel protocol. One wheel serves both configuration layouts.
// PlugIn() installs it as HidSharp's DeviceList.Local (WheelHid.cs); Unplug() leaves no wheel present.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HidSharp;

namespace DRADARIO.Stubs
{
    public class Wheel
    {
        public const int VendorId = 0x1FC9;
        public int ProductId { get; }
        /// <summary>Null plays a wheel that gives no serial number.</summary>
        public string SerialNumber { get; }
        public string Firmware { get; set; } = "DRADARIO_v1.33";
        /// <summary>False: the wheel takes every report and answers none.</summary>
        public bool Answers { get; set; } = true;
        /// <summary>True while a stream to the vendor interface is open.</summary>
        public bool IsOpen { get; internal set; }

        /// <summary>The configuration in report layout (bytes 1..63, 35 left out); bytes 36..51 are what the wheel
        /// measures (the 003 diagnostics), so a set does not write them.</summary>
        public byte[] Ram { get; } = new byte[64];
        public byte[] Eeprom { get; } = new byte[64];

        /// <summary>Clutch paddles as the wheel reads them; calibration tracks their span while active.</summary>
        public int LeftRaw { get; set; }
        public int RightRaw { get; set; }
        public int LeftMin { get; private set; }
        public int LeftMax { get; private set; }
        public int RightMin { get; private set; }
        public int RightMax { get; private set; }
        /// <summary>0 idle, 1 active, 2 done.</summary>
        public byte CalibrationState { get; private set; }
        /// <summary>Left min, left max, right min, right max as last saved; null until then.</summary>
        public int[] SavedCalibration { get; private set; }

        public List<byte[]> LedFrames { get; } = new List<byte[]>();

        internal HidDevice[] Interfaces { get; }

        /// <param name="otherInterface">Also expose a game-pad interface (listed first) beside the vendor one.</param>
        public Wheel(int productId, string serialNumber = "DR-0001", bool otherInterface = true)
        {
            ProductId = productId;
            SerialNumber = serialNumber;
            var vendor = new WheelInterface(this, WheelInterface.VendorDescriptor, vendor: true);
            Interfaces = otherInterface
                ? new HidDevice[] { new WheelInterface(this, WheelInterface.GamePadDescriptor, vendor: false), vendor }
                : new HidDevice[] { vendor };
        }

        public Wheel PlugIn()
        {
            WheelDeviceList.Install(Interfaces);
            return this;
        }

        public static void Unplug() => WheelDeviceList.Install();

        /// <summary>The reply to one request, or null when the request expects none.</summary>
        internal byte[] Answer(byte[] r)
        {
            var reply = Handle(r);
            return Answers ? reply : null;
        }

        private byte[] Handle(byte[] r)
        {
            if (r[0] == 0x68)
            {
                LedFrames.Add(r);
                return null;
            }
            if (r[1] == 0x03)
            {
                switch (r[2])
                {
                    case 0x02:
                        CalibrationState = 1;
                        LeftMin = RightMin = ushort.MaxValue;
                        LeftMax = RightMax = 0;
                        return null;
                    case 0x03: CalibrationState = 2; return null;
                    case 0x04: return CalibrationData();
                    case 0x05: SavedCalibration = new[] { LeftMin, LeftMax, RightMin, RightMax }; return null;
                    case 0x06:
                        var reply = Reply();
                        Encoding.ASCII.GetBytes(Firmware, 0, Math.Min(Firmware.Length, 60), reply, 3);
                        return reply;
                    default: return null;
                }
            }
            if (r[1] == 0x02 && r.Skip(3).All(b => b == 0))
                return r[2] == 0x00 || r[2] == 0x04 ? Configuration() : null;

            for (int i = 1; i < 64; i++)
            {
                if (i == 35 || (i >= 36 && i <= 51)) continue;
                Ram[i] = r[i];
                if (r[35] == 1) Eeprom[i] = r[i];
            }
            return Configuration();
        }

        private static byte[] Reply()
        {
            var reply = new byte[64];
            reply[0] = 0x78;
            return reply;
        }

        private byte[] Configuration()
        {
            var reply = (byte[])Ram.Clone();
            reply[0] = 0x78;
            return reply;
        }

        private byte[] CalibrationData()
        {
            if (CalibrationState == 1)
            {
                LeftMin = Math.Min(LeftMin, LeftRaw);
                LeftMax = Math.Max(LeftMax, LeftRaw);
                RightMin = Math.Min(RightMin, RightRaw);
                RightMax = Math.Max(RightMax, RightRaw);
            }
            var values = new[]
            {
                LeftMin, LeftMax, LeftRaw, Percent(LeftRaw, LeftMin, LeftMax),
                RightMin, RightMax, RightRaw, Percent(RightRaw, RightMin, RightMax)
            };
            var reply = Reply();
            reply[1] = 0x05;
            for (int i = 0; i < values.Length; i++)
            {
                reply[35 + 2 * i] = (byte)(values[i] >> 8);
                reply[36 + 2 * i] = (byte)values[i];
            }
            reply[51] = CalibrationState;
            reply[52] = Ram[ProductId == 0x8349 ? 32 : 31]; // biting point of the 003 / 001 layout
            return reply;
        }

        private static int Percent(int raw, int min, int max) =>
            max > min ? Math.Max(0, Math.Min(100, (raw - min) * 100 / (max - min))) : 0;
    }
}
