/*
 * Describes one device: the serial number and state text given at construction, a device id filled
 * in later, and empty property and environment-variable dictionaries ready to be populated.
 * ParseState turns the state text into a DeviceState, falling back to Unknown.
 */
using System;
using System.Collections.Generic;

namespace AdbByClr.Device {
    public class DeviceInfo { 
        public static readonly string Separator = "\r\n";

        public DeviceInfo(string serialNumber, string state) {
            SetSerialNumber(serialNumber);
            DeviceId = "-"; // no device id read (yet)
            State = ParseState(state);
            SetProperties(new Dictionary<string, string>());
            SetEnvironmentVariables(new Dictionary<string, string>());
        }

        public string DeviceId                                                     { get; set; }
        public string SerialNumber                                                 { get; private set; }
        private void SetSerialNumber(string value) {
            SerialNumber = value;
        }
        public Dictionary<string, string> Properties                               { get; private set; }
        private void SetProperties(Dictionary<string, string> value) {
            Properties = value;
        }
        public DeviceState State                                                   { get; set; }
        /// <summary>
        /// The constructor leaves this null; it holds a value only once one is assigned.
        /// </summary>
        public bool? BusyBoxAvailable                                              { get; set; }
        public Dictionary<string, string> EnvironmentVariables                     { get; private set; }
        private void SetEnvironmentVariables(Dictionary<string, string> value) {
            EnvironmentVariables = value;
        }

        private static DeviceState ParseState(string value) {
            var localValue = value;
            // Only the exact lowercase word device is renamed to Online, since this comparison
            // keeps case. Other words are matched against DeviceState names ignoring case.
            if (String.Compare(value, "device", false) == 0) {
                localValue = "Online";
            }
            DeviceState result;
            // Text that matches no member, including null or empty input, gives Unknown instead of
            // throwing.
            if (Enum.TryParse(localValue, true, out result)) {
                return result;
            } else {
                return DeviceState.Unknown;
            }
        }
    }
}
