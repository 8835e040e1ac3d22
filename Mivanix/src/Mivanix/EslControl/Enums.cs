using System;
using System.ComponentModel.DataAnnotations;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Bit flags describing the battery status
    /// </summary>
    [Flags]
    public enum BatteryLevels
    {
        /// <summary>
        /// Battery level is more than 50%
        /// </summary>
        Full = 1,
        /// <summary>
        /// Battery level is more than 25% but less than 50%
        /// </summary>
        AlmostFull = 2,
        /// <summary>
        /// The battery level is lower tahn 25%. Charge battery soon !
        /// </summary>
        HalfFull = 4,
        /// <summary>
        /// Battery low, should be recharged
        /// </summary>
        Low = 8,
        /// <summary>
        /// Battery empty, charge battery now
        /// </summary>
        Empty = 16,
        /// <summary>
        /// Battery status unknown.
        /// </summary>
        Unknown = 32
    }

    /// <summary>
    /// Describing equipped battery
    /// </summary>
    public enum BatteryType
    {
        /// <summary>
        /// Battery type unknown
        /// </summary>
        Unknown,
        /// <summary>
        /// No battery equipped
        /// </summary>
        None,
        /// <summary>
        /// Alkaline AAA batteries
        /// </summary>
        AAA,
        /// <summary>
        /// Alkaline AA batteries
        /// </summary>
        AA,
        /// <summary>
        /// CR2032 coin cell battery
        /// </summary>
        CR,
        /// <summary>
        /// LiIon battery pack
        /// </summary>
        LiIon
    }

    /// <summary>
    /// Operation codes carried in BOOTP packets, sent to BOOTP_SERVER_PORT.
    /// </summary>
    internal enum Bootp_Commands
    {
        BOOTP_REQUEST = 1,
        BOOTP_REPLY = 2
    }

    /// <summary>
    /// Command ids placed after a CmdType.BS header byte; the values are the wire encoding, so they
    /// must not be renumbered.
    /// </summary>
    internal enum BsCmdId
    {
        BOOT_EVENT = 0x00,
        RS232_SETUP = 0x01,
        RESET = 0x02,
        VERSION = 0x03,
        RF_CHANNEL = 0x04,
        PAN_ID = 0x05,
        LOCAL_NAME = 0x06,
        MAC_ADDRESS = 0x07,
        PURGE = 0x08,
        ENERGY_SCAN = 0x09,
        SOFTWARE_DATA = 0x0A,
        SOFTWARE_EXECUTE = 0x0B,
        ACTIVATE = 0x0C,
        RF_TEST = 0x0D,
        MEMORY_STATS = 0x0E,
        MIN_MAX_ESL_COUNT = 0x0F,
        ACKNOWLEDGED = 0x10,
        BUFFER_ERROR = 0x11,
        UNKNOWN_ERROR = 0x12,
        FORMATTING_ERROR = 0x13,
        REPORT_ALL_ESLS = 0x20,
        LAN_ID = 0x21,
        /// <summary>
        /// The payload layout noted beside this id is fixed by the station firmware.
        /// </summary>
        ENABLE_ENCRYPTION = 0x22,   /* byte1: wireless key, byte2 wired key, byte3-18: key */
        DYNAMIC_POLL_INT_CMD = 0x23,
        PING = 0x24,
    }
    /// <summary>
    /// First byte of a frame, choosing whether the rest is a base-station command or is relayed to
    /// a label.
    /// </summary>
    internal enum CmdType
    {
        /* Everything from KeyUnit to BaseStation */
        BS = 0x42,
		/* Everything from a BaseStation to a ESL */
        ESL = 0x45,

        PING = 0x50,
    }

    internal struct ET1000Event
    {
        public EslCmdId Cmd;
        public ET1000_Label Label;
    }

    /// <summary>
    /// Result codes from the firmware upload path over BOOTP, TFTP and MPACKET.
    /// </summary>
    internal enum Error_Code
    {
        ERROR_NONE = 0,
        ERROR_FILE = 1,
        ERROR_BOOTPD = 2,
        ERROR_TFTPD = 3,
        ERROR_NO_RESPONSE = 4,
        ERROR_MPACKET = 5,
        ERROR_ABORT = 6,
    };

    /// <summary>
    /// List of all available Basestation models
    /// </summary>
    public enum EslBaseStationVariant
    {
        /// <summary>
        /// Unknown type, not yet identified by the network controller
        /// </summary>
        UNKNOWN = 0x00,
        /// <summary>
        /// EBS30 - Very long range Thin Basestation 
        /// </summary>
        EBS30 = 'M',
        /// <summary>
        /// EBS40 - Odd shaped Thin Basestation
        /// </summary>
        EBS40 = 'U',
        /// <summary>
        /// TBS350 - Wireless to USB bridge controller
        /// </summary>
        TBS350 = 'R',
        /// <summary>
        /// TBS1000 - Thick Basestation for TFT's
        /// </summary>
        TBS1000 = 'S',
        /// <summary>
        /// EBS50 - Thick Basestation for Portable Reader
        /// </summary>
        EBS50 = 'G',
    }

    /// <summary>
    /// Indentifiers for any errors that could occur
    /// </summary>
    public enum EslCmdError
    {
        /// <summary>
        /// Uknown error
        /// </summary>
        UNKNOWN = 0xff,
        /// <summary>
        /// Command timeout error. Base station did not response within the defined timeout
        /// </summary>
        TIMEOUT_ERROR = 0x00,
        /// <summary>
        /// Firmware update error in Base station
        /// </summary>
        SOFTWARE_UPDATE_ERROR = 0x01,
        /// <summary>
        /// Sub processor internal error in Base station
        /// </summary>
        SUBPROCESSOR_ERROR = 0x02,
        /// <summary>
        /// Image update syncronisation error. Base station send images somthing to quick for the Display controller to keep up.
        /// </summary>
        IMAGE_UPDATE_SYNC_ERROR = 0x03,
        /// <summary>
        /// Base station did not receive all image data, missing image frame.
        /// </summary>
        IMAGE_MISSING_FRAME_ERROR = 0x04,
        /// <summary>
        /// Image data received corrupted and not possible to decompress.
        /// </summary>
        IMAGE_DECOMPRESSION_ERROR = 0x05,
        /// <summary>
        /// Waveform ID error in Base station
        /// </summary>
        IMAGE_ID_ERROR = 0x06,
        /// <summary>
        /// Base station image data outsitde display range.
        /// </summary>
        IMAGE_OUT_OF_BOUNDS = 0x07,
        /// <summary>
        /// Base station internal hardware failure.
        /// </summary>
        HARDWARE_FAILURE = 0x08,
        /// <summary>
        /// Image content error in Base station
        /// </summary>
        IMAGE_CONTENT_ERROR = 0x09,
        /// <summary>
        /// Boot loader error in Base station
        /// </summary>
        BOOTLOADER_ERROR = 0x0A,
        /// <summary>
        /// Base station received encrypted data without a valid encription key
        /// </summary>
        ENCRYPTED_CONTENT = 0x0B,
        /// <summary>
        /// No error
        /// </summary>
        NONE = 0xFE
    }

    /// <summary>
    /// Pending-command bits for a label; several may be set at once.
    /// </summary>
    [Flags]
    internal enum EslCmdFlag
    {
        None = 0,
        DisAssosiate = 1,
        RequestSetting = 2,
        Reset = 4,
        UpdateRequest = 8,
        ImageRefresh = 16,
        SendImage = 32,
        ClearImage = 64,
        SetLED = 128,
        FirmwareUpdateRequest = 256,
        RfTransmitTest = 512,
        VerifyImage = 1024,
        ImageForceRefresh = 2048,
		StoreImage = 4096,
        ImageSetBackLight = 0x2000,
        /// <summary>
        /// The shifts continue the power-of-two sequence; 0x200 &lt;&lt; 5 equals 0x4000, right
        /// after ImageSetBackLight at 0x2000.
        /// </summary>
        ActivePollUpdate = 0x200 << 5,      /* 0x4000 */
		RequestAddrChange = 0x400 << 5,     /* 0x8000 */
        UpdateLanId = 0x800 << 5,           /* 0x10000 */
        /// <summary>
        /// Any of these bits set means an image transfer is still in progress; add new image steps
        /// here too, or they will not count as busy.
        /// </summary>
        ImageUpdateBusy = StoreImage | VerifyImage | ClearImage | SendImage | ImageRefresh | UpdateRequest
    }

    /// <summary>
    /// Label command ids on the wire; values are fixed by the label firmware.
    /// </summary>
    internal enum EslCmdId
    {
        POLL = 0x00,
        ASSOCIATE = 0x01,
        INFO = 0x02,
        RESET = 0x03,
        ACTIVE_POLL_INTERVAL = 0x04,
        INPUT_EVENT = 0x05,
        IMAGE_UPDATE_REQ = 0x07,
        IMAGE_DATA = 0x08,
        IMAGE_CLEAR = 0x09,
        IMAGE_REFRESH = 0x0A,
        LED_CONTROL_CMD = 0x0B,
        FIRMWARE_UPDATE_REQ_OLD = 0x0D,
        FIRMWARE_UPDATE_DATA = 0x0E,
        FIRMWARE_UPDATE_DONE = 0x0F,
        RF_TEST = 0x13,
        ERROR_REPORT = 0x14,
        STORE_IMAGE = 0x15,
        VERIFY_IMAGE = 0x16,
        VERIFY_N_REFRESH = 0x17,
        BACK_LIGHT = 0x18,
        ADDR_CHANGE = 0x19,
        REACTIVATE_EVENT = 0x1A,
        SOUND_CONTROL_CMD = 0x1B,
        VIBATE_CONTROL_CMD = 0x1C,
        LK_TIME_CONTROL_CMD = 0x1D,
		LK_SETTINGS_CMD = 0x1E,
        IMAGE_SECTION_CMD = 0x1F,
        PURGE_CMD = 0x20,

        /// <summary>
        /// 0x22, the one code between FIRMWARE_UPDATE_REQ and INPUT_EVENT_ENCRYPTED, so it differs
        /// from PURGE_CMD.
        /// </summary>
        IMAGE_COMP_N_RCV_REQ = 0x22,
        FIRMWARE_UPDATE_REQ = 0x21,
        INPUT_EVENT_ENCRYPTED = 0x23,
        MIDI_SOUND_CMD = 0x24,
        SYNC_REQUEST_CMD = 0x25,
    }

    /// <summary>
    /// Categories of commands that can be queued for an ESL
    /// </summary>
    public enum EslCmdType
    {
        /// <summary>
        /// Any commands related to displaying images
        /// </summary>
        IMAGE_CMDS,
        /// <summary>
        /// Any commands related to ESL hardware settings, like sound and lighting
        /// </summary>
        SETTINGS_CMDS,
        /// <summary>
        /// Any commands related to updating the ESL firmware and Sub-Processor firmware
        /// </summary>
        FIRMWARE_UPDATA_CMDS,
        /// <summary>
        /// Any commands related to reseting the ESL
        /// </summary>
        RESET_CMDS,
        /// <summary>
        /// Any commands to forcefully unbind the ESL
        /// </summary>
        UNBIND_CMDS
    }

    /// <summary>
    /// Flags describing the display option settings
    /// </summary>
    [Flags]
    public enum EslDisplayOptionType
    {
        /// <summary>
        /// Something wrong with the retrieved data, unable to process
        /// </summary>
        UNKNOWN = -1,
        /// <summary>
        /// Normal display mode.
        /// </summary>
        NORMAL = 0,    
        /// <summary>
        /// Flipped display mode. Rotated by 180 degrees
        /// </summary>
        FLIPPED = 1,   
        /// <summary>
        /// Display option. Used for Today Boards, temporarilly disables drivers so the power to each individual segment is disabled and power consumption set to zero
        /// </summary>
        NO_DISPLAY = 2,
    }

    /// <summary>
    /// ESL image format type.
    /// </summary>
    public enum EslImageFormat
    {
        /// <summary>
        /// Native 1-bit bitmap image. Width must be a multiplie of 8 bytes
        /// </summary>
        MONO_RAW = 0,
        /// <summary>
        /// Run Length Encoded 1-bit bitmap monotone image.
        /// </summary>
        MONO_RLE = 1,
        /// <summary>
        /// All images in the controller our send as TIFF or JPEG files. The control then converts into correct bitmap
        /// </summary>
        MONO_TIFF = 2,
        /// <summary>
        /// Use JPEG file
        /// </summary>
        JPEG_FILE = 3,
        /// <summary>
        /// Use GIF file. Only if EslVariant.ET1100 is used.
        /// </summary>
        GIF_FILE = 4,
        /// <summary>
        /// ESL or SP firmware update file
        /// </summary>
        FIRMWARE_FILE = 5,
        /// <summary>
        /// Uknown file type...
        /// </summary>
        UNKNOWN_FILE = 6,
        /// <summary>
        /// Red layer with the red color of the 5 or 7.5 inch display models
        /// </summary>
        MONO_RAW_RED    = 8,
        /// <summary>
        /// RLE compressed red layer with the red color of the 5 or 7.5 inch display models
        /// </summary>
        MONO_RLE_RED    = 9,
        /// <summary>
        /// Yellow layer with the red color of the 5 or 7.5 inch display models
        /// </summary>
        MONO_RAW_YELLOW = MONO_RAW_RED,
        /// <summary>
        /// RLE compressed yellow layer with the red color of the 5 or 7.5 inch display models
        /// </summary>
        MONO_RLE_YELLOW = MONO_RLE_RED,
        /// <summary>
        /// Values 8 and 9 are taken by the red layers, which yellow aliases, so the next free id is
        /// 10.
        /// </summary>
        NO_FILE = 10,
        PNG_FILE = 11,
        ZIP_FILE = 12,
        WAVEFORM_FILE = 16
    }

    /// <summary>
    /// List of Info message IDs
    /// </summary>
    public enum EslInfoIds
    {
        /// <summary>
        /// Identifies the display model vaiant
        /// </summary>
        DISPLAY_VARIANT = 0x00,
        /// <summary>
        /// Contains the ESL firmware version
        /// </summary>
        ESL_VERSION = 0x01,
        /// <summary>
        /// Battery level, single digit value 0 - 7. High value means more battery
        /// </summary>
        BATT_VOLTAGE = 0x02,
        /// <summary>
        /// Association timepoint measured in ESL low frequency ticks which is 3276.8 ticks / second in this network.
        /// Intervall between every listen to the ESL network address to let it be associated/joined to a Basetation.
        /// </summary>
        ASSOCIATE_INTERVAL = 0x03,
        /// <summary>
        /// Measured in seconds, timepoint identifying how often this ESl is scheduled to address/poll the network for messages/commands
        /// and to update the users with latest input events etc.
        /// </summary>
        POLLING_INTERVAL = 0x04,
        /// <summary>
        /// Timeout value to determine that a basestation no longer communicates with the ESL.
        /// Measured in seconds. After timeout the ESL will go back to the assocating mode and look for another basestation.
        /// </summary>
        POLLING_TIMEOUT = 0x05,
        /// <summary>
        /// Signal quality value projected to a byte value
        /// </summary>
        RX_LQI = 0x06,
        /// <summary>
        /// The current image ID of the ESL.
        /// </summary>
        IMAGE_ID = 0x07,
        /// <summary>
        /// Every X number of polls a full info is sent to the user. If the devider is 8 and the polling interval is 2
        /// edvery 16 second a full info msg is sent and between every full info messages a level-2 message is sent
        /// with input activity. Pushbutton presses etc.
        /// </summary>
        REPORT_RATIO = 0x08,
        /// <summary>
        /// INVALID IN 1.2. Previously identified the number of sleep counter.
        /// </summary>
        BOOT_COUNTER = 0x09,
        /// <summary>
        /// Temperature compensation factor. Used to compensate the E-paper wavelength based on temperature readings.
        /// </summary>
        TEMPERATURE_FACT = 0x0A,
        /// <summary>
        /// Identifies the channels to scan for base stations during the association process.
        /// </summary>
        CHANNEL_LIST = 0x0B,
        /// <summary>
        /// Identifies the display options as flags. 
        /// Normal, Flipped and No Display. No display is used as power saving mode when the display should remain blank all the time
        /// </summary>
        DISPLAY_OPTIONS = 0x0C,
        /// <summary>
        /// Identifies the LED status. LEDs off, single flash, continuous flash, clour code
        /// </summary>
        BACKLIGHT = 0x0D,
        /// <summary>
        /// Reserved
        /// </summary>
        SUBPROCESSOR_VERSION = 0x0E,
        /// <summary>
        /// Identifies the channels to scan for base stations during the association process. Extended to support 27 channels
        /// </summary>
        CHANNEL_LIST_EXT = 0x0F,
        /// <summary>
        /// Sets the two level schedule parameters for the polling the network.
        /// </summary>
        ACTIVE_POLL_INTERVALS = 0x10,
        /// <summary>
        /// Identifies the boot loader version in the lower part of the firmware version variable.
        /// Note that this value will be overwritten when a valid image is present. Upgrade un-powered ESLs first
        /// </summary>
        BOOTLOADER_VERSION = 0x11,
        /// <summary>
        /// Reserved
        /// </summary>
        SEC_SINCE_LAST_POLL = 0x12,
        /// <summary>
        /// White list info. This is only used to identify the wireless id of the LAN. Upper 4 bits identifies trunks, lower 8 bits represents the id
        /// </summary>
        WHITE_LIST_LAN_ID = 0x13,
        /// <summary>
        /// Indentifies the number of white listed base stations
        /// </summary>
        WHITE_LIST_CNT = 0x14,
        /// <summary>
        /// Temperature range extremes for the ESL. Useful to identify the optimal location for ESL.
        /// Lower and upper temperature measured values.
        /// </summary>
        TEMPERATURE_RANGE = 0x15,
        /// <summary>
        /// Display settings
        /// </summary>
        DISPLAY_INFO = 0x16,
        /// <summary>
        /// Powersaving options for reducing the power consumption from the battery.
        /// </summary>
        POWER_SAVING_MODE = 0x17,
        /// <summary>
        /// Reserved
        /// </summary>
        CARD_OPTIONS = 0x1B,
        /// <summary>
        /// CARD_OPTIONS uses 0x1B, so these two fill 0x19 and 0x1A; the CRC value is split into a
        /// high byte and a low byte.
        /// </summary>
        WHITE_LIST_CRC_H = 0x19,
        WHITE_LIST_CRC_L = 0x1A
    }

    /// <summary>
    /// LED mode flags and colour values of the ESL
    /// </summary>
    [Flags]
    public enum EslLedOptionType
    {
        /// <summary>
        /// LEDs are turned off
        /// </summary>
        OFF = 0,
        /// <summary>
        /// LEDs turned on (even if they are already on).
        /// LEDS turns on more frequently from base station.
        /// </summary>
        ON = 1 << 4,
        /// <summary>
        /// The base station sends the ON command only a limited nr of times during 
        /// an extended period of time when receiving the ON command from the backend.
        /// </summary>
        FLASH = 1 << 5,
        /// <summary>
        /// Used when sending the color so the ESL is warned that this command also include color
        /// </summary>
        BY_API = 1 << 6,
        /// <summary>
        /// Mode flags sit in bits 4 to 6 and the colour in bits 0 to 2, so a value such as FLASH |
        /// GREEN is 0x22.
        /// </summary>
        MODE_MASK = (ON|FLASH|BY_API),

        /// <summary>
        /// Colours are a 3-bit RGB mix with red 1, green 2, blue 4; for example ORANGE = 3 is red
        /// plus green and WHITE = 7 is all three.
        /// </summary>
        RED = 1,
        GREEN = 2,
        ORANGE = 3,
        BLUE = 4,
        /// <summary>
        /// MAGENTA and PURPLE are the same value, so either name may come back when formatting.
        /// </summary>
        MAGENTA = 5, PURPLE = 5,
        CYAN = 6,
        WHITE = 7,
        /// <summary>
        /// COLOR_MASK equals WHITE, 7; mask with it to get the colour bits alone.
        /// </summary>
        COLOR_MASK = (RED|GREEN|BLUE)
    }

    /// <summary>
    /// List of flags and values used when creating a Midi sound message
    /// </summary>
    [Flags]
    public enum EslMidiSoundOptionType
    {
        /// <summary>
        /// END fills the low byte with all ones, so test for it before splitting tone and duration
        /// bits.
        /// </summary>
        END = 0xFF,
        /// <summary>
        /// Rest key
        /// </summary>
        P = 0x00,
        /// <summary>
        /// Tone keys run upward by semitone in the low five bits, from B5 at 1 to DS8 at 0x1D.
        /// </summary>
        B5 = 0x01,
        /// <summary>
        /// Identify the tone that is controlled by the ESL sound subprocessor. C6
        /// </summary>
        C6 = 0x02,
        CS6 = 0x03,
        D6 = 0x04,
        DS6 = 0x05,
        E6 = 0x06,
        F6 = 0x07,
        FS6 = 0x08,
        G6 = 0x09,
        GS6 = 0x0A,
        A6 = 0x0B,
        AS6 = 0x0C,
        B6 = 0x0D,
        C7 = 0x0E,
        CS7 = 0x0f,
        D7 = 0x10,
        DS7 = 0x11,
        E7 = 0x12,
        F7 = 0x13,
        FS7 = 0x14,
        G7 = 0x15,
        GS7 = 0x16,
        A7 = 0x17,
        AS7 = 0x18,
        B7 = 0x19,
        C8 = 0x1A,
        CS8 = 0x1B,
        D8 = 0x1C,
        DS8 = 0x1D,

        /// <summary>
        /// Not a tone key.
        /// </summary>
        X = 0x1F,

        /// <summary>
        /// Mask a note with TONE_MASK, 0x1F, to get the key, and with 0x60 to get the duration;
        /// DOTTED is bit 7.
        /// </summary>
        TONE_MASK = X,

        /// <summary>
        /// Duration
        /// </summary>
        QUART = 0x20,

        /// <summary>
        /// Duration
        /// </summary>
        HALVE = 0x40,

        /// <summary>
        /// Duration
        /// </summary>
        WHOLE = 0x60,

        /// <summary>
        /// Dotted duration
        /// </summary>
        DOTTED = 0x80,

        /// <summary>
        /// Tone under minimum, not supported
        /// </summary>
        TOO_LOW = 0x0400,

        /// <summary>
        /// Tone over maximum, not supported
        /// </summary>
        TOO_HIGH = 0x0800,
    }

    /// <summary>
    /// Flags for indicationg the various NFC options of an ESL
    /// </summary>
    [Flags]
    public enum EslNfcOptionType
    {
        /// <summary>
        /// NFC type A. NFC encryption
        /// </summary>
        ENCRYPTION_OFF = 0x01, // Not appliciple to NFC types F,PC,MFRC
        /// <summary>
        /// Bits not named in the summary keep their values because the label reads this byte
        /// directly.
        /// </summary>
        RFU = 0x02,
        NTAG_OFF = 0x04,
        UID_ONLY = 0x08,
        PAYMENT_CARDS = 0x10,
        FELICA = 0x20,
        NFC_A_B = 0x40,
        NFC_OFF = 0x80
    }       //NFC settings

    /// <summary>
    /// Identifies the vailable powersaving modes
    /// </summary>
    public enum EslPowerSavingType 
    {
        /// <summary>
        /// Powersaving off. ESL radio transceiver is always on.
        /// </summary>
        DISABLED    = 0, 
        /// <summary>
        /// Low powersaving. ESL radio is off 40 ms between every poll.
        /// </summary>
        LOW,    
        /// <summary>
        /// Medium powersaving. ESL radio is off 80 ms between every poll.
        /// </summary>
        MEDIUM, 
        /// <summary>
        /// Radio is off 120 ms between every poll.
        /// </summary>
        HIGH,   
    };

    /// <summary>
    /// Handler for ESL reactivation events
    /// </summary>
    public delegate void EslReactivateDelegate(EslEventArgs args);

    /// <summary>
    /// Available display reset modes
    /// </summary>
    public enum EslResetType
    {
        /// <summary>
        /// Reset the ESL
        /// </summary>
        RESET = 0, // Rebooting and polling...
        /// <summary>
        /// Reset ESL settings to default values
        /// </summary>
        SETTINGS = 1,
        /// <summary>
        /// Clear current image and replace with default image
        /// </summary>
        DEFAULT_IMAGE = 2,
        /// <summary>
        /// Reaset both ESL settings and Factory default image
        /// </summary>
        FACTORY_DEFAULT = 3,
        /// <summary>
        /// Forcefully unassociate the ESL and require new association process for next join event.
        /// </summary>
        DEACTIVATE = 4 // Will deassociate the ESL
    }

    /// <summary>
    /// ESL scanning channel type
    /// </summary>
    [Flags]
    public enum EslScanChannelType
    {
        /// <summary>
        /// Bit n stands for channel n, so the lowest bit used is 11; for example CH11 | CH26 =
        /// 0x4000800.
        /// </summary>
        CH11 = 1 << 11, // 2048
        CH12 = 1 << 12, // 4096
        CH13 = 1 << 13, // 8192
        CH14 = 1 << 14, // 16384
        CH15 = 1 << 15, // 32768
        CH16 = 1 << 16, // 65536
        CH17 = 1 << 17, // 131072
        CH18 = 1 << 18, // 262144
        CH19 = 1 << 19, // 524288
        CH20 = 1 << 20, // 1048576
        CH21 = 1 << 21, // 2097152
        CH22 = 1 << 22, // 4194304
        CH23 = 1 << 23, // 8388608
        CH24 = 1 << 24, // 16777216
        CH25 = 1 << 25, // 33554432
        CH26 = 1 << 26, // 67108864
        CH27 = 1 << 27, // 134217728
        CH28 = 1 << 28, // 268435456
    }

    /// <summary>
    /// Polling status
    /// </summary>
    public enum EslStatus
    {
        /// <summary>
        /// Unknown ESL status, anything could happen. 
        /// </summary>
        UNKNOWN = -1,
        /// <summary>
        /// ESL is associated with a base station. Normal condition.
        /// </summary>
        ASSOCIATED = 0,
        /// <summary>
        /// Polling the network.
        /// </summary>
        POLLING,
        /// <summary>
        /// A INFO message was receivedfrom the ESL.
        /// </summary>
        INFO_RECEIVED,
        /// <summary>
        /// ESL has lost connection and is in search after a new basestation
        /// </summary>
        DISASSOCIATED,
        /// <summary>
        /// ESL has received a command and has been impremented.
        /// </summary>
        COMMAND_COMPLETED,
        /// <summary>
        /// ESL could not accept the command sent. Maybe some data is wrong or missing.
        /// </summary>
        COMMAND_NOT_ACCEPTED,
        /// <summary>
        /// ESl did not response within the defined timeout time. No route to ESL...
        /// </summary>
        POLL_TIMEOUT,
        /// <summary>
        /// Command sent timed out.
        /// </summary>
        COMMAND_TIMEOUT,
        /// <summary>
        /// Event from ESL that indicates that the radio module ID has been changed.
        /// </summary>
        ADDRESS_CHANGED,
        /// <summary>
        /// Got event from ESL that indicates the button was pressed twice on the ESL.
        /// </summary>
        DEACTIVATED,
        /// <summary>
        /// Image update completed
        /// </summary>
        IMAGE_UPDATE_COMPLETED,
        /// <summary>
        /// Image update has failed for some reason
        /// </summary>
        IMAGE_UPDATE_FAILED,
        /// <summary>
        /// SP/ESL firmware update has ben applied.
        /// </summary>
        FIRMWARE_UPDATE_COMPLETED,
        /// <summary>
        /// SP/ESL firmware update has started
        /// </summary>
        FIRMWARE_UPDATE_STARTED,
        /// <summary>
        /// SP/ESL firmware update has failed!! bad...
        /// </summary>
        FIRMWARE_UPDATE_FAILED,
        /// <summary>
        /// Got event from ESL that indicates the button was pressed twice on the ESL.
        /// </summary>
        REACTIVATED,
        /// <summary>
        /// ESL has received input from the CAP touch sensor.
        /// Only level-1 message received so far.
        /// </summary>
        INPUT_RECEIVED,
        /// <summary>
        /// ESL has been explicit deleted from the EslController...
        /// </summary>
        DELETED,
        /// <summary>
        /// ESL has received some corrupted data.
        /// </summary>
        IMAGE_PROCESSING
    }

    /// <summary>
    /// ESL display model variants combined with their feature bits.
    /// </summary>
    [Flags]
    public enum EslVariant
    {
        /// <summary>
        /// The low five bits hold the model number; for example EE290R = 0x36 masks to 0x16, EE290.
        /// </summary>
        VARIANT_MASK = (1 << 5) - 1,
        /// <summary>
        /// Bits above the model number are features; 0x1FFE0 covers bits 5 to 16, HAS_YELLOW and
        /// NEW_HOUSING included.
        /// </summary>
        FEATURE_MASK = 0x1FFE0,
        NEW_HOUSING = (1 << 15),
        EXTERNAL_FLASH = (1 << 16),
        UNKNOWN = (0x0000),
        /* BW or BWR */
        HAS_RED = (1 << 5),
        /// <summary>
        /// HAS_YELLOW includes the HAS_RED bit, so a yellow model also tests true for HAS_RED;
        /// check yellow first.
        /// </summary>
        HAS_YELLOW = ((1 << 6) | HAS_RED),
        HAS_LEDS = (1 << 7),
        LOW_TEMPERATURE = (1 << 8),
        RECHARGEBLE_BATT = (1 << 9),

        /// <summary>
        /// Some models below are named by number only and some by combination, so two names can
        /// share one value.
        /// </summary>
        EE150 = 0x0014,
        EE150R = HAS_RED | EE150,
        EE152 = HAS_LEDS | EE150,
        PE152 = EE152 | NEW_HOUSING,
        PE152R = EE152 | HAS_RED,
        PE152Y = EE152 | HAS_YELLOW,
        EE153 = EE150 | NEW_HOUSING,
        EE153R = EE150 | NEW_HOUSING | HAS_RED,
        EE153Y = EE150 | HAS_YELLOW,
        EE200 = 0x0008,     // 8
        EE201 = 0x0009,     // 9
        EE202 = 0x0004,     // 4
        EE202R = HAS_RED | EE202,     // 36
        EE213 = 0x0017,     // 23
        EE213R = HAS_RED | EE213,     // 55
        EE213Y = HAS_YELLOW | EE213,
        /// <summary>
        /// 0xB7 equals EE213 plus HAS_RED and HAS_LEDS, read from the bits.
        /// </summary>
        EE213S = 0xB7,
        EE290 = 0x0016,	 // 22
        EE290R = HAS_RED | EE290,     // 54
        EE293 = EE290 | NEW_HOUSING,
        EE293R = EE293 | HAS_RED,
        EE293L = EE293 | LOW_TEMPERATURE,
        EE293Y = EE290 | HAS_YELLOW,
        EE292 = EE290 | HAS_LEDS,
        PE292 = EE292 | NEW_HOUSING,
        PE292R = EE292 | HAS_RED,
        PE292Y = EE292 | HAS_YELLOW,
        RE294 = PE292 | RECHARGEBLE_BATT,
        PE292L = PE292 | LOW_TEMPERATURE,
        EB4000 = 0x06,     // 6
        ET3200 = 0x10,     // 16
        EE420 = 0x0005,
        EE420R = HAS_RED | EE420,
        EE420Y = HAS_YELLOW | EE420,
        EE440 = 0x0011,
        EE580 = 0x0018,
        EE580R = HAS_RED | EE580,
        EE580Y = HAS_YELLOW | EE580,
        EE584 = 0x001A,
        EE584R = HAS_RED | EE584,
        EE740 = 0x0012,
        EE750 = 0x0019,
        EE750R = HAS_RED | EE750,
        EE750Y = HAS_YELLOW | EE750,
        ET350 = 0x0013,
        ET1002 = 0x000C,
        ET1100 = 0x000D,
        EE1330 = 0x000B,
        EE1330R = HAS_RED | EE1330
    }

    /// <summary>
    /// Groupnames for identifiny a number of supported display models containing both tri-color and mono-color versions.
    /// </summary>
    public enum EslVariantGroup
    {
        /// <summary>
        /// Each group below is the bitwise AND of EslVariants members; where those members are
        /// equal the AND is that shared value.
        /// </summary>
        Unknown = 0x00,
        [Display(Name = "e-paper 1.54\"")]
        EE15x_PE15x = EslVariants.EE150 & EslVariants.EE150R & EslVariants.EE152 & EslVariants.PE152 & EslVariants.PE152R & EslVariants.PE152Y & EslVariants.EE153 & EslVariants.EE153R & EslVariants.EE153Y,
        [Display(Name = "e-paper 2\"")]
        EE20x = EslVariants.EE200 & EslVariants.EE201,
        [Display(Name = "e-paper 2.1\"")]
        EE21x = EslVariants.EE213 & EslVariants.EE213R & EslVariants.EE213Y,
        [Display(Name = "e-paper 2.9\"")]
        EE29x_PE29x = EslVariants.EE290 & EslVariants.EE290R & EslVariants.EE292 & EslVariants.PE292 & EslVariants.PE292R & EslVariants.EE292Y & EslVariants.RE294 & EslVariants.PE292L,
        [Display(Name = "e-paper 4.x\"")]
        EE4xx = EslVariants.EE440,
        [Display(Name = "e-paper 5.8\"")]
        EE580 = EslVariants.EE580 & EslVariants.EE580R,
        [Display(Name = "e-paper 5.84\"")]
        EE584 = EslVariants.EE584 & EslVariants.EE584R,
        [Display(Name = "e-paper 7.4\"")]
        EE740 = EslVariants.EE740,
        [Display(Name = "e-paper 7.5\"")]
        EE750 = EslVariants.EE750 & EslVariants.EE750R & EslVariants.EE750Y,
        [Display(Name = "e-paper 13.3\"")]
        EE1330 = EslVariants.EE1330 & EslVariants.EE1330R,
        [Display(Name = "TFT 32\"")]
        ET3200 = 0x50,
        [Display(Name = "TFT 3.5\"")]
        ET350 = EslVariants.ET350,
        [Display(Name = "TFT 10\"")]
        ET1002 = EslVariants.ET1002,
        [Display(Name = "TFT wide")]
        ET1100 = EslVariants.ET1100,
    }

    /// <summary>
    /// Simpler EslVariant setting when setting the new variant value to be updated from the BaseStation.
    /// </summary>
    [Flags]
    public enum EslVariants
    {
        /// <summary>
        /// Many names share a value, so converting a number back to a name loses the suffix;
        /// compare numeric values only.
        /// </summary>
        UNKNOWN = 0x00,
        EE150 = 84,
        EE150R = 84,
        EE152 = 84,
        PE152 = 84,
        PE152R = 84,
        PE152Y = 84,
        EE153 = 84,
        EE153R = 84,
        EE153Y = 84,
        EE200 = 72,
        EE201 = 73,
        EE202 = 68,
        EE202R = 68,
        EE213 = 87,
        EE213R = 87,
        EE213Y = 87,
        EE213S = 87,
        EE290 = 86,
        EE290R = 86,
        EE292 = 86,
        PE292 = 86,
        PE292R = 86,
        EE292Y = 86,
        RE294 = 86,
        PE292L = 86,
        EE293 = 86,
        EE293R = 86,
        EE293Y = 86,
        EE293L = 86,
        EE420 = 69,
        EE420R = 69,
        EE420Y = 69,
        EE440 = 81,
        EE580 = 88,
        EE580R = 88,
        EE584 = 90,
        EE584R = 90,
        EE740 = 82,
        EE750 = 89,
        EE750R = 89,
        EE750Y = 89,
        ET350 = 83,
        ET1002 = 76,
        ET1100 = 77,
        EE1330 = 75,
        EE1330R = 75
    }

    /// <summary>
    /// Callback reporting the progress of a Base station firmware update
    /// </summary>
    public delegate void FirmwareUpdateProgress(FirmwareUpdateParams p, FirmwareUpdateState state, uint progress);

    /// <summary>
    /// Progress state indentifiers registered when updateing Base station firmare
    /// </summary>
    public enum FirmwareUpdateState
    {
        /// <summary>
        /// Still downloading to Base station, show progress as percent to user
        /// </summary>
        UploadProgress = 1,
        /// <summary>
        /// Somthing went worng while tranfering image to Base station
        /// </summary>
        UploadError,
        /// <summary>
        /// User aborting the Base station update by pressing cancel button
        /// </summary>
        UploadAborted,
        /// <summary>
        /// Download data to Base station complete. Wait and reboot BS.
        /// </summary>
        UploadFirmwareComplete,
        /// <summary>
        /// File is not valid for this Base station model
        /// </summary>
        FilewareFileNotValid,
        /// <summary>
        /// Filename is valid to upload to Base station. Show confirmation promt befor starting
        /// </summary>
        FirmwareFileValid
    }

    /// <summary>
    /// Field sizes and marker byte of an MPACKET frame; the frame is LEN bytes, 30 in all.
    /// </summary>
    internal enum MPACKET
    {
        HEADER_LEN = 6,
        MAC_REP = 4,
        MAC_LEN = 6,
        LEN = 30,
        MARKER = 0xAA,
    }

    /// <summary>
    /// Available RF test modes
    /// </summary>
    public enum RfTestMode
    {
        /// <summary>
        /// Test signal with bit error rate display. Measure transmitter quality and obtain signal strength at receiver
        /// </summary>
        Transmit = 0x00,	// Test signal with bit error rate display
        /// <summary>
        /// Receiver test. Measure receiver quality, incomming pakets. Ignore this test for now...
        /// </summary>
        Receive = 0x01,
        /// <summary>
        /// Transmit and receive pulses. Single ESL to BS. Obtain signal strength between ESL and BS.
        /// </summary>
        TxRx = 0x02,
        /// <summary>
        /// ESL-test with signal strength. Transmit and receive PING data. Signal strength between ESL and BS are displayed on ESL
        /// </summary>
        TxRxEcho = 0x03,
        /// <summary>
        /// Package error rate testing
        /// </summary>
        PER = 0x04,
        /// <summary>
        /// Same test as PER, with echo as in TxRxEcho.
        /// </summary>
        PER_Echo = 0x05,
        /// <summary>
        /// Random data transmitted without pause, or keyed by the on and off times when both are given
        /// </summary>
        TX_NONSTOP_RANDOM = 0x06,
        /// <summary>
        /// Transmitted carrier only. Perform frequency accuracy measurements of ESL transmitter
        /// </summary>
        ContinuousWave = 0x07,
        /// <summary>
        /// Link Quality Index. Starting point for range measurements. Transmit PING data and use LQI to determine signal strength
        /// </summary>
        LQI = 0x08,
        /// <summary>
        /// Undefined value
        /// </summary>
        UNKNOWN = 0xFF
    };

    /// <summary>
    /// Larger numbers mean quieter output: VERY_LOW is 32 and HIGH is 2.
    /// </summary>
    public enum SoundVolume
    {
        VERY_LOW = 32,
        LOW = 16,
        STANDARD = 8,
        MEDIUM = 4,
        HIGH = 2
    }

    /// <summary>
    /// Standard TFTP opcodes, used for the firmware transfer.
    /// </summary>
    internal enum TFTP_Commands
    {
        TFTP_RRQ = 1,
        TFTP_WRQ = 2,
        TFTP_DATA = 3,
        TFTP_ACK = 4,
        TFTP_ERROR = 5
    }

    /// <summary>
    /// BOOTP and TFTP use the standard ports 67, 68 and 69; 0x3541 is the data port.
    /// </summary>
    internal enum Udp_Ports
    {
        BOOTP_SERVER_PORT = 0x43,
        BOOTP_CLIENT_PORT = 0x44,
        TFTP_PORT = 0x45,
        MPACKET_PORT = 9,
        TFTP_DATA_PORT = 0x3541,
    }
}
#pragma warning restore 1591
