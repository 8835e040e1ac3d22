/*
 * Mutable record for one firmware update: the file, target version and base station, with a status
 * value and message text.
 */
using System;

namespace Mivanix.EslControl
{
    public class FirmwareUpdateParams
    {
        public string FileName { get; set; }
        public string Version { get; set; }
        public EslBaseStation BaseStation { get; set; }
        public string Message { get; set; }
        public FirmwareUpdateState Status { get; set; }

        public FirmwareUpdateParams()
        { }
    }
}
