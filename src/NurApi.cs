using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO; // Parsers

namespace NurApiDotNet
{
	/// <summary>
	/// NurApi wrapper class.
	/// </summary>
	public partial class NurApi
	{
		/// <summary>
		/// Setup flags that an older native API does not support.
		/// </summary>
		const int OLD_NATIVE_FORBIDDEN_FLAGS = (SETUP_READTIMEOUT | SETUP_WRITETIMEOUT | SETUP_LOCKTIMEOUT | SETUP_KILLTIMEOUT | SETUP_AUTOPERIOD | SETUP_PERANTPOWER | SETUP_PERANTOFFSET);

		public const int MAX_PATH = 1024;


		#region Constants
		/// <summary>
		/// Maximum length of EPC TagData in bytes.
		/// </summary>
		public const int MAX_EPC_LENGTH = 62;
		/// <summary>
		/// Maximum length of EPC TagData in bytes since firmware 2.6.x.
		/// </summary>
		public const int MAX_EPC_LENGTH_EX = 64;
		/// <summary>
		/// Maximum length of InventoryResponse TagData in bytes.
		/// </summary>
		public const int MAX_IRDATA_LENGTH = 64;
		/// <summary>
		/// Maximum length of the EPC in bytes for EEpromSettings.
		/// </summary>
		public const int MAX_EE_EPCLEN = 16;
		/// <summary>
		/// Maximum length for blockWrite and BlockRead.
		/// </summary>
		public const int MAX_BLOCKLOCK_WORDS = 255;

		/// <summary>
		/// Start value for EEPROM setting bytes.
		/// </summary>
		public const int EE_STARTVAL_BYTES = 8;
		/// <summary>
		/// Maximum length of Tid data.
		/// </summary>
		public const int MAX_EE_TIDLEN = 16;
		/// <summary>
		/// Max mask length for TagSelect and similar.
		/// </summary>
		public const int MAX_SELMASK = 62;

		/// <summary>
		/// Max bit data with required bit count.
		/// </summary>
		public const int MAX_BITSTR_BITS = 1024;

		/// <summary>
		/// Max filter count in FilterSetup.
		/// </summary>
		public const int MAX_FILTERS = 8;

		/// <summary>
		/// Length of the device serach string in the API.
		/// </summary>
		public const int DEVSEARCH_LENGTH = 86;
		/// <summary>
		/// Region name length.
		/// </summary>
		public const int MAX_REGION_NAME = 64;
		/// <summary>
		/// Max number of GPIO pins.
		/// </summary>
		public const int MAX_GPIO = 7;
		/// <summary>
		/// How many configuration regions a module can have.
		/// </summary>
		public const int MAX_CONFIG_REGIONS = 16;

		/// <summary>
		/// The default baudrate of a module.
		/// </summary>
		public const int DEFAULT_BAUDRATE = 115200;

		/// <summary>
		/// Baudrate.
		/// </summary>
		public const int BR_38400 = 5;
		/// <summary>
		/// Baudrate.
		/// </summary>
		public const int BR_115200 = 0;
		/// <summary>
		/// Baudrate.
		/// </summary>
		public const int BR_230400 = 1;
		/// <summary>
		/// Baudrate.
		/// </summary>
		public const int BR_500000 = 2;
		/// <summary>
		/// Baudrate.
		/// </summary>
		public const int BR_1000000 = 3;
		/// <summary>
		/// Baudrate.
		/// </summary>
		public const int BR_1500000 = 4;


		/// <summary>
		/// No notifications.
		/// </summary>
		public const int NOTIFICATION_NONE = 0;
		/// <summary>
		/// Log message.
		/// </summary>
		public const int NOTIFICATION_LOG = 1;
		/// <summary>
		/// Periodic inventory is running.
		/// </summary>
		public const int NOTIFICATION_PERIODIC_INVENTORY = 2;
		/// <summary>
		/// Programming progress.
		/// </summary>
		public const int NOTIFICATION_PRGPRGRESS = 3;
		/// <summary>
		/// Module killed.
		/// </summary>
		public const int NOTIFICATION_TRDISCONNECTED = 4;
		/// <summary>
		/// Module booted.
		/// </summary>
		public const int NOTIFICATION_MODULEBOOT = 5;
		/// <summary>
		/// Module connected.
		/// </summary>
		public const int NOTIFICATION_TRCONNECTED = 6;
		/// <summary>
		/// TraceTag event.
		/// </summary>
		public const int NOTIFICATION_TRACETAG = 7;
		/// <summary>
		/// GPIO change event.
		/// </summary>
		public const int NOTIFICATION_IOCHANGE = 8;
		/// <summary>
		/// TriggerRead event.
		/// </summary>
		public const int NOTIFICATION_TRIGGERREAD = 9;
		/// <summary>
		/// FrequencyHop event.
		/// </summary>
		public const int NOTIFICATION_HOPEVENT = 10;
		/// <summary>
		/// InventoryStream event.
		/// </summary>
		public const int NOTIFICATION_INVENTORYSTREAM = 11;
		/// <summary>
		/// InventoryExtended event.
		/// </summary>
		public const int NOTIFICATION_INVENTORYEX = 12;
		/// <summary>
		/// Device search event.
		/// </summary>
		public const int NOTIFICATION_DEVSEARCH = 13;
		/// <summary>
		/// Client connected.
		/// </summary>
		public const int NOTIFICATION_CLIENTCONNECTED = 14;
		/// <summary>
		/// Client disconnected.
		/// </summary>
		public const int NOTIFICATION_CLIENTDISCONNECTED = 15;
		/// <summary>
		/// EAS alarm event.
		/// </summary>
		public const int NOTIFICATION_EASALARM = 16;
		/// <summary>
		/// EPC Enum event.
		/// </summary>
		public const int NOTIFICATION_EPCENUM = 17;

		/// <summary>
		/// Log event filter.
		/// </summary>
		public const int LOG_VERBOSE = (1);
		/// <summary>
		/// Log event filter.
		/// </summary>
		public const int LOG_ERROR = (2);
		/// <summary>
		/// Log event filter.
		/// </summary>
		public const int LOG_USER = (4);
		/// <summary>
		/// Log event filter.
		/// </summary>
		public const int LOG_DATA = (8);
		/// <summary>
		/// Log event filter.
		/// </summary>
		public const int LOG_ALL = (15);

		/// <summary>
		/// Filter type.
		/// </summary>
		public const int BC_FILTER_TYPE_NONE = (0);
		/// <summary>
		/// Filter type.
		/// </summary>
		public const int BC_FILTER_TYPE_MAC = (1);
		/// <summary>
		/// Filter type.
		/// </summary>
		public const int BC_FILTER_TYPE_IP = (2);
		/// <summary>
		/// Filter type.
		/// </summary>
		public const int BC_FILTER_TYPE_VERSION = (3);
		/// <summary>
		/// Filter type.
		/// </summary>
		public const int BC_FILTER_TYPE_SERVERPORT = (4);
		/// <summary>
		/// Filter type.
		/// </summary>
		public const int BC_FILTER_TYPE_ADDRTYPE = (5);
		/// <summary>
		/// Filter type.
		/// </summary>
		public const int BC_FILTER_TYPE_MODE = (6);
		/// <summary>
		/// Filter type.
		/// </summary>
		public const int BC_FILTER_TYPE_NURVER = (7);
		/// <summary>
		/// Filter type.
		/// </summary>
		public const int BC_FILTER_TYPE_STATUS = (8);
		/// <summary>
		/// Filter type.
		/// </summary>
		public const int BC_FILTER_TYPE_NAME = (9);

		/// <summary>
		/// Filter operation.
		/// </summary>
		public const int BC_FILTER_OP_EQUAL = (0);
		/// <summary>
		/// Filter operation.
		/// </summary>
		public const int BC_FILTER_OP_HIGHER = (1);
		/// <summary>
		/// Filter operation.
		/// </summary>
		public const int BC_FILTER_OP_LOWER = (2);

		/// <summary>
		/// Broadcast command.
		/// </summary>
		public const int BC_CMD_GET_DEV_INFO = (1);
		/// <summary>
		/// Broadcast command.
		/// </summary>
		public const int BC_CMD_SET_ETHCONFIG = (4);
		/// <summary>
		/// Broadcast command.
		/// </summary>
		public const int BC_CMD_BEEP = (5);

		/// <summary>
		/// Bank for ReadTag and WriteTag.
		/// </summary>
		public const int BANK_PASSWD = (0);
		/// <summary>
		/// Bank for ReadTag and WriteTag.
		/// </summary>
		public const int BANK_EPC = (1);
		/// <summary>
		/// Bank for ReadTag and WriteTag.
		/// </summary>
		public const int BANK_TID = (2);
		/// <summary>
		/// Bank for ReadTag and WriteTag.
		/// </summary>
		public const int BANK_USER = (3);

		/// <summary>
		/// Lock action. State for lock bitmask
		/// </summary>
		public const int LOCK_OPEN = (0);
		/// <summary>
		/// Lock action. State for lock bitmask
		/// </summary>
		public const int LOCK_PERMAWRITE = (1);
		/// <summary>
		/// Lock action. State for lock bitmask
		/// </summary>
		public const int LOCK_SECURED = (2);
		/// <summary>
		/// Lock action. State for lock bitmask
		/// </summary>
		public const int LOCK_PERMALOCK = (3);

		/// <summary>
		/// Lock action. LockBitmask element.
		/// </summary>
		public const int LOCK_USERMEM = (1);
		/// <summary>
		/// Lock action. LockBitmask element.
		/// </summary>
		public const int LOCK_TIDMEM = (2);
		/// <summary>
		/// Lock action. LockBitmask element.
		/// </summary>
		public const int LOCK_EPCMEM = (4);
		/// <summary>
		/// Lock action. LockBitmask element.
		/// </summary>
		public const int LOCK_ACCESSPWD = (8);
		/// <summary>
		/// Lock action. LockBitmask element.
		/// </summary>
		public const int LOCK_KILLPWD = (16);

		/// <summary>
		/// TraceTag options.
		/// </summary>
		public const int TRACETAG_NO_EPC = (0x01);
		/// <summary>
		/// TraceTag options.
		/// </summary>
		public const int TRACETAG_START_CONTINUOUS = (0x02);
		/// <summary>
		/// TraceTag options.
		/// </summary>
		public const int TRACETAG_STOP_CONTINUOUS = (0x08);

		/// <summary>
		/// GPIO Edge Action.
		/// </summary>
		public const int GPIO_ACT_NONE = 0;
		/// <summary>
		/// GPIO Edge Action.
		/// </summary>
		public const int GPIO_ACT_NOTIFY = 1;
		/// <summary>
		/// GPIO Edge Action.
		/// </summary>
		public const int GPIO_ACT_SCANTAG = 2;
		/// <summary>
		/// GPIO Edge Action.
		/// </summary>
		public const int GPIO_ACT_INVENTORY = 3;

		/// <summary>
		/// Not supported before 1.40
		/// </summary>
		public const int GPIO_EDGE_FALLING = 0;
		/// <summary>
		/// Not supported before 1.40
		/// </summary>
		public const int GPIO_EDGE_RISING = 1;
		/// <summary>
		/// Not supported before 1.40
		/// </summary>
		public const int GPIO_EDGE_BOTH = 2;

		/// <summary>
		/// GPIO role.
		/// </summary>
		public const int GPIO_TYPE_OUTPUT = 0;
		/// <summary>
		/// GPIO role.
		/// </summary>
		public const int GPIO_TYPE_INPUT = 1;
		/// <summary>
		/// GPIO role.
		/// </summary>
		public const int GPIO_TYPE_RFIDON = 2;
		/// <summary>
		/// GPIO role.
		/// </summary>
		public const int GPIO_TYPE_RFIDREAD = 3;
		/// <summary>
		/// GPIO role.
		/// </summary>
		public const int GPIO_TYPE_BEEPER = 4;
		/// <summary>
		/// GPIO role.
		/// </summary>
		public const int GPIO_TYPE_ANTCTL1 = 5;
		/// <summary>
		/// GPIO role.
		/// </summary>
		public const int GPIO_TYPE_ANTCTL2 = 6;

		/// <summary>
		/// GPIO number.
		/// </summary>
		public const int GPIO1 = 0;
		/// <summary>
		/// GPIO number.
		/// </summary>
		public const int GPIO2 = 1;
		/// <summary>
		/// GPIO number.
		/// </summary>
		public const int GPIO3 = 2;
		/// <summary>
		/// GPIO number.
		/// </summary>
		public const int GPIO4 = 3;
		/// <summary>
		/// GPIO number.
		/// </summary>
		public const int GPIO5 = 4;

		/// <summary>
		/// EEPROM Settings.
		/// </summary>
		public const int REGIONID_EU = 0;
		/// <summary>
		/// EEPROM Settings.
		/// </summary>
		public const int REGIONID_FCC = 1;
		/// <summary>
		/// EEPROM Settings.
		/// </summary>
		public const int REGIONID_PRC = 2;
		/// <summary>
		/// EEPROM Settings.
		/// </summary>
		public const int REGIONID_MALAYSIA = 3;
		/// <summary>
		/// EEPROM Settings.
		/// </summary>
		public const int REGIONID_BRAZIL = 4;
		/// <summary>
		/// EEPROM Settings.
		/// </summary>
		public const int REGIONID_AUSTRALIA = 5;
		/// <summary>
		/// EEPROM Settings.
		/// </summary>
		public const int REGIONID_NEWZEALAND = 6;
		/// <summary>
		/// EEPROM Settings.
		/// </summary>
		public const int REGIONID_JA250MW = 7;
		/// <summary>
		/// EEPROM Settings.
		/// </summary>
		public const int REGIONID_JA500MW = 8;
		/// <summary>
		/// EEPROM Settings.
		/// </summary>
		public const int REGIONID_KOREA = 9;
		/// <summary>
		/// EEPROM Settings.
		/// </summary>
		public const int REGIONID_KOREA_LBT = 9;
		/// <summary>
		/// EEPROM Settings.
		/// </summary>
		public const int REGIONID_INDIA = 10;
		/// <summary>
		/// EEPROM Settings.
		/// </summary>
		public const int REGIONID_RUSSIA = 11;
		/// <summary>
		/// EEPROM Settings.
		/// </summary>
		public const int REGIONID_VIETNAM = 12;
		/// <summary>
		/// EEPROM Settings.
		/// </summary>
		public const int REGIONID_SINGAPORE = 13;
		/// <summary>
		/// EEPROM Settings.
		/// </summary>
		public const int REGIONID_THAILAND = 14;
		/// <summary>
		/// EEPROM Settings.
		/// </summary>
		public const int REGIONID_PHILIPPINES = 15;
		/// <summary>
		/// EEPROM Settings.
		/// </summary>
		public const int REGIONID_CUSTOM = 254;

		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int SETUP_LINKFREQ = 0x0001;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int SETUP_RXDEC = 0x0002;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int SETUP_TXLEVEL = 0x0004;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int SETUP_TXMOD = 0x0008;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int SETUP_REGION = 0x0010;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int SETUP_INVQ = 0x0020;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int SETUP_INVSESSION = 0x0040;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int SETUP_INVROUNDS = 0x0080;
		/// <summary>
		/// Internal setting. The settings mask from the device capabilities.
		/// </summary>
		public const int SETUP_ANTMASK = 0x0100;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int SETUP_SCANSINGLETO = 0x0200;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int SETUP_INVENTORYTO = 0x0400;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int SETUP_SELECTEDANTENNA = 0x0800;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int SETUP_OPFLAGS = 0x1000;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int SETUP_INVTARGET = 0x2000;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int SETUP_INVEPCLEN = 0x4000;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int SETUP_READRSSIFILTER = 0x8000;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int SETUP_WRITERSSIFILTER = 0x10000;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int SETUP_INVRSSIFILTER = 0x20000;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int SETUP_READTIMEOUT = 0x40000;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int SETUP_WRITETIMEOUT = 0x80000;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int SETUP_LOCKTIMEOUT = 0x00100000;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int SETUP_KILLTIMEOUT = 0x00200000;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int SETUP_AUTOPERIOD = 0x00400000;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int SETUP_PERANTPOWER = 0x00800000;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int SETUP_PERANTOFFSET = 0x01000000;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int SETUP_ALL = 0x01FFFFFF;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int OPFLAGS_EN_HOPEVENTS = 0x00000001;
		/// <summary>
		/// Setting.
		/// </summary>
		public const int OPFLAGS_INVSTREAM_ZEROS = 0x00000002;

		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int STORE_RF = 0x01;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int STORE_GPIO = 0x02;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int STORE_BAUDRATE = 0x04;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int STORE_OPFLAGS = 0x08;
		/// <summary>
		/// Internal setting.
		/// </summary>
		public const int STORE_ALL = 0x0F;

		/// <summary>
		/// This is the size of the device capabilites byte array.
		/// </summary>
		public const int SZ_NUR_DEVCAPS = (128);

		/// <summary>
		/// Rx decoding.
		/// </summary>
		public const int RXDECODING_FM0 = (0x00);
		/// <summary>
		/// Rx decoding.
		/// </summary>
		public const int RXDECODING_M2 = (0x01);
		/// <summary>
		/// Rx decoding.
		/// </summary>
		public const int RXDECODING_M4 = (0x02);
		/// <summary>
		/// Rx decoding.
		/// </summary>
		public const int RXDECODING_M8 = (0x04);

		/// <summary>
		/// TxModulation.
		/// </summary>
		public const int TXMODULATION_ASK = (0x00);
		/// <summary>
		/// TxModulation.
		/// </summary>
		public const int TXMODULATION_PRASK = (0x01);


		/// <summary>
		/// Antenna id for Start inventories to let the module autoselect the antenna.
		/// </summary>
		public const int ANTENNAID_AUTOSELECT = (-1);
		/// <summary>
		/// Antenna id.
		/// </summary>
		public const int ANTENNAID_1 = (0);
		/// <summary>
		/// Antenna id.
		/// </summary>
		public const int ANTENNAID_2 = (1);
		/// <summary>
		/// Antenna id.
		/// </summary>
		public const int ANTENNAID_3 = (2);
		/// <summary>
		/// Antenna id.
		/// </summary>
		public const int ANTENNAID_4 = (3);
		/// <summary>
		/// Antenna id.
		/// </summary>
		public const int MAX_ANTENNAS = (4);

		/// <summary>
		/// Antenna id bitmask to autoselect antenna.
		/// </summary>
		public const int ANTENNAMASK_1 = 0x01;
		/// <summary>
		/// Antenna id bitmask to autoselect antenna.
		/// </summary>
		public const int ANTENNAMASK_2 = 0x02;
		/// <summary>
		/// Antenna id bitmask to autoselect antenna.
		/// </summary>
		public const int ANTENNAMASK_3 = 0x04;
		/// <summary>
		/// Antenna id bitmask to autoselect antenna.
		/// </summary>
		public const int ANTENNAMASK_4 = 0x08;
		/// <summary>
		/// Antenna id bitmask to autoselect antenna.
		/// </summary>
		public const int ANTENNAMASK_ALL = (ANTENNAMASK_1 | ANTENNAMASK_2 | ANTENNAMASK_3 | ANTENNAMASK_4);

		/// <summary>
		/// Number of custom frequencies that can be defined.
		/// </summary>
		public const int MAX_CUSTOM_FREQS = (100);
		/// <summary>
		/// Range for the threshold value.
		/// </summary>
		public const int MIN_LBT_THRESHOLD = (-90);

		/// <summary>
		/// Inventory target A
		/// </summary>
		public const int INVTARGET_A = (0);
		/// <summary>
		/// Inventory target B
		/// </summary>
		public const int INVTARGET_B = (1);
		/// <summary>
		/// Inventory target A then B
		/// </summary>
		public const int INVTARGET_AB = (2);

		/// <summary>
		/// Autoperiod is off.
		/// </summary>
		public const int NUR_AUTOPER_OFF = (0);
		/// <summary>
		/// Autoperiod 25% From the set inventory cycle time.
		/// </summary>
		public const int NUR_AUTOPER_25 = (1);
		/// <summary>
		/// Autoperiod 33% From the set inventory cycle time.
		/// </summary>
		public const int NUR_AUTOPER_33 = (2);
		/// <summary>
		/// Autoperiod 50% From the set inventory cycle time.
		/// </summary>
		public const int NUR_AUTOPER_50 = (3);

		/// <summary>
		/// Session SL.
		/// </summary>
		public const int SELSTATE_ALL = (0);
		/// <summary>
		/// Session SL.
		/// </summary>
		public const int SELSTATE_NOTSL = (2);
		/// <summary>
		/// Session SL=1.
		/// </summary>
		public const int SELSTATE_SL = (3);

		/// <summary>
		/// Inventory Session S0. Session flags
		/// </summary>
		public const int SESSION_S0 = (0);
		/// <summary>
		/// Inventory Session S1. Session flags
		/// </summary>
		public const int SESSION_S1 = (1);
		/// <summary>
		/// Inventory Session S2. Session flags
		/// </summary>
		public const int SESSION_S2 = (2);
		/// <summary>
		/// Inventory Session S3. Session flags
		/// </summary>
		public const int SESSION_S3 = (3);
		/// <summary>
		/// Inventory Session SL. Session flags
		/// </summary>
		public const int SESSION_SL = (4);

		/// <summary>
		/// Frequency differences.
		/// </summary>
		public const int FACTION_0 = (0);
		/// <summary>
		/// Frequency differences.
		/// </summary>
		public const int FACTION_1 = (1);
		/// <summary>
		/// Frequency differences.
		/// </summary>
		public const int FACTION_2 = (2);
		/// <summary>
		/// Frequency differences.
		/// </summary>
		public const int FACTION_3 = (3);
		/// <summary>
		/// Frequency differences.
		/// </summary>
		public const int FACTION_4 = (4);
		/// <summary>
		/// Frequency differences.
		/// </summary>
		public const int FACTION_5 = (5);
		/// <summary>
		/// Frequency differences.
		/// </summary>
		public const int FACTION_6 = (6);
		/// <summary>
		/// Frequency differences.
		/// </summary>
		public const int FACTION_7 = (7);

		/// <summary>
		/// RX decoding support.
		/// </summary>
		public const uint NUR_DC_RXDECFM0 = 0x00000001;
		/// <summary>
		/// RX decoding support.
		/// </summary>
		public const uint NUR_DC_RXDECM2 = 0x00000002;
		/// <summary>
		/// RX decoding support.
		/// </summary>
		public const uint NUR_DC_RXDECM4 = 0x00000004;
		/// <summary>
		/// RX decoding support.
		/// </summary>
		public const uint NUR_DC_RXDECM8 = 0x00000008;
		/// <summary>
		/// RX decoding support.
		/// </summary>
		public const uint NUR_DC_RXLF40k = 0x00000010;
		/// <summary>
		/// RX decoding support.
		/// </summary>
		public const uint NUR_DC_RXLF80k = 0x00000020;
		/// <summary>
		/// RX decoding support.
		/// </summary>
		public const uint NUR_DC_RXLF160k = 0x00000040;
		/// <summary>
		/// RX decoding support.
		/// </summary>
		public const uint NUR_DC_RXLF256k = 0x00000080;
		/// <summary>
		/// RX decoding support.
		/// </summary>
		public const uint NUR_DC_RXLF320k = 0x00000100;
		/// <summary>
		/// RX decoding support.
		/// </summary>
		public const uint NUR_DC_RXLF640k = 0x00000200;
		/// <summary>
		/// RX decoding support.
		/// </summary>
		public const uint NUR_DC_RXLFres1 = 0x00000400;
		/// <summary>
		/// RX decoding support.
		/// </summary>
		public const uint NUR_DC_RXLFres2 = 0x00000800;

		/// <summary>
		/// Flag.
		/// </summary>
		public const uint NUR_DC_HASBEEP = 0x00001000;
		/// <summary>
		/// Flag.
		/// </summary>
		public const uint NUR_DC_HASLIGHT = 0x00002000;
		/// <summary>
		/// Flag.
		/// </summary>
		public const uint NUR_DC_HASTAP = 0x00004000;
		/// <summary>
		/// Flag.
		/// </summary>
		public const uint NUR_DC_ANTTUNE = 0x00008000;
		/// <summary>
		/// Flag.
		/// </summary>
		public const uint NUR_DC_CHSCANNER = 0x00010000;
		/// <summary>
		/// Flag. Capabilities
		/// </summary>
		public const uint NUR_DC_INVREAD = 0x00020000;
		/// <summary>
		/// Active tx power control is supported.
		/// </summary>
		public const uint NUR_DC_ANTPOWER = 0x00040000;

		/// <summary>
		/// Power offset.
		/// </summary>
		public const uint NUR_DC_POWEROFS = 0x00080000;

		/// <summary>
		/// InventoryResponse information.
		/// </summary>
		public const uint NUR_IR_EPCDATA = (0);
		/// <summary>
		/// InventoryResponse information.
		/// </summary>
		public const uint NUR_IR_DATAONLY = (1);

		/// <summary>
		/// Chip version.
		/// </summary>
		public const uint CHIPVER_AS3992 = (1);
		public const uint CHIPVER_AS3993 = (2);

		/// <summary>
		/// Module type.
		/// </summary>
		public const uint MODULETYPE_NUR05W = (1);
		/// <summary>
		/// Module type.
		/// </summary>
		public const uint MODULETYPE_NUR05WL = (2);
		/// <summary>
		/// Module type.
		/// </summary>
		public const uint MODULETYPE_NUR05WL2 = (3);
		#endregion

		#region Internal error flags

		/// <summary>
		/// Error flags for hopping encountered so far.
		/// </summary>
		public const uint HTERR_COUNT = 0x0001;
		/// <summary>
		/// Error flags for hopping encountered so far.
		/// </summary>
		public const uint HTERR_CHTIME = 0x0002;
		/// <summary>
		/// Error flags for hopping encountered so far.
		/// </summary>
		public const uint HTERR_PAUSETIME = 0x0004;
		/// <summary>
		/// Error flags for hopping encountered so far.
		/// </summary>
		public const uint HTERR_LF = 0x0008;
		/// <summary>
		/// Error flags for hopping encountered so far.
		/// </summary>
		public const uint HTERR_TARI = 0x0010;
		/// <summary>
		/// Error flags for hopping encountered so far.
		/// </summary>
		public const uint HTERR_FREQ = 0x0040;
		/// <summary>
		/// Error flags for hopping encountered so far.
		/// </summary>
		public const uint HTERR_TX_LBT = 0x0080;

		#endregion

		private const int PERMALOCK_VER = 0x000000A0;
		private const int HOPTABLE_EX_VER = 0x000000A0;

		#region Data members

		/// <summary>
		/// Size in bytes of hUpdateTagStorageMem, 0 until the first allocation. It only ever grows;
		/// see AllocUpdateTagStorageMem.
		/// </summary>
		private int hUpdateTagStorageMemLen = 0;

		private Thread mProgrammingThread;
		private string mProgramFname;
		private IAsyncResult mPendingInvoke;
		private bool mDisposed;
		private System.Windows.Forms.Control mNotificationReceiver;
		private bool mNotificationReceiverDisposing;
		private NotificationCallbackDelegate mNotificationDelegate;

		private NurApiDll.NurApiNotificationCallback mInternalNotificationCallback;

		private bool mDoNotDispose;

		private int natVersion;

		private EventHandler<NurEventArgs> mDevRemovedHandler;
		private EventHandler<NurEventArgs> mDevConnectedHandler;
		private EventHandler<BootEventArgs> mProgramProgressHandler;
		private EventHandler<LogEventArgs> mLogMessageHandler;
		private EventHandler<PrgEventArgs> mPrgProgressHandler;
		private EventHandler<DevInfoEventArgs> mDevInfoHandler;
		private EventHandler<ClientInfoEventArgs> mClientConnectedHandler;
		private EventHandler<ClientInfoEventArgs> mClientDisconnectedHandler;
		private EventHandler<PeriodicInventoryEventArgs> mPeriodicInventoryStateChangedHandler;
		private EventHandler<IOChangeEventArgs> mIOChangedHandler;
		private EventHandler<TraceTagEventArgs> mTraceTagHandler;
		private EventHandler<TriggerReadEventArgs> mTriggerReadHandler;
		private EventHandler<InventoryStreamEventArgs> mInventoryStreamHandler;
		private EventHandler<InventoryStreamEventArgs> mInventoryExtendedStreamHandler;
		private EventHandler<NXPAlarmStreamEventArgs> mEASAlarmStreamHandler;
		private EventHandler<EPCEnumStreamEventArgs> mEPCEnumStreamHandler;
		private EventHandler<UnknownNotifyEventArgs> mUnknownNotificationHandler;
		#endregion

		#region Extra stateful
		/// <summary>
		/// Helper to compare memory regions.
		/// </summary>
		[DllImport("coredll.dll", EntryPoint = "memcmp")]
		static extern int memcmp(byte[] b1, byte[] b2, UIntPtr count);
		#endregion

		#region Misc static method
		/// <summary>
		/// Creates a HEX string out of given byte buffer.
		/// </summary>
		/// <param name="buf">Buffer to convert.</param>
		/// <param name="delim">String used to delimit bytes in output.</param>
		/// <returns>String containing buffer data in HEX representation.</returns>
		public static string BinToHexString(byte[] buf, string delim)
		{
			StringBuilder s = new StringBuilder(64);

			// Suppresses the delimiter before the first byte; e.g. {0x0A, 0xFF} with ":" gives
			// "0A:FF". An empty buffer gives an empty string.
			bool delimFlag = true;
			for (int i = 0; i < buf.Length; ++i)
			{
				if (!delimFlag && delim.Length > 0)
					s.Append(delim);

				// X2 always yields two uppercase digits, so 0x05 becomes "05".
				s.Append(buf[i].ToString("X2"));
				delimFlag = false;
			}
			return s.ToString();
		}

		/// <summary>
		/// Creates a HEX string out of given byte buffer.
		/// </summary>
		/// <param name="buf">Buffer to convert.</param>
		/// <param name="delim">String used to delimit bytes in output.</param>
		/// <param name="max">Maximum bytes to convert to data string.</param>
		/// <returns>String containing buffer data in HEX representation.</returns>
		public static string BinToHexString(byte[] buf, string delim, int max)
		{
			byte[] b = null;
			// 0 means convert the whole buffer. Otherwise max must not exceed buf.Length, since
			// Array.Copy throws when buf is shorter.
			if (max == 0)
				return BinToHexString(buf, delim);
			b = new byte[max];
			Array.Copy(buf, b, max);
			return BinToHexString(b, delim);
		}

		/// <summary>
		/// Creates a HEX string out of given byte buffer. HEX chars are not separated.
		/// </summary>
		/// <param name="buf">Buffer to convert.</param>
		/// <returns>String containing buffer data in HEX representation.</returns>
		public static string BinToHexString(byte[] buf)
		{
			return BinToHexString(buf, "");
		}

		/// <summary>
		/// Creates a HEX string out of given byte buffer. HEX chars are not separated.
		/// </summary>
		/// <param name="buf">Buffer to convert.</param>
		/// <param name="max">Maximum bytes to convert to data string.</param>
		/// <returns>String containing buffer data in HEX representation.</returns>
		public static string BinToHexString(byte[] buf, int max)
		{
			return BinToHexString(buf, "", max);
		}

		/// <summary>
		/// Converts a HEX string to byte buffer.
		/// </summary>
		/// <param name="value">HEX string.</param>
		/// <param name="delim">String separating bytes in the source string.</param>
		/// <returns>Buffer containing binary data represented by the source string.</returns>
		/// <exception cref="System.FormatException">String in invalid format.</exception>
		public static byte[] HexStringToBin(string value, string delim)
		{
			// Any failure inside is turned into a FormatException, including a null argument, a
			// lone trailing character or a bad digit.
			try
			{
				MemoryStream ms = new MemoryStream();
				int i = 0;
				while (i < value.Length)
				{
					// Each byte is exactly two characters; a lone final character makes Substring
					// throw.
					string byteVal = value.Substring(i, 2);
					i += 2;
					ms.WriteByte(Convert.ToByte(byteVal, 16));
					// The delimiter is checked only between bytes. With ":" the input "0A:FF"
					// gives {0x0A, 0xFF}, while "0AFF" fails because "F" is not ":".
					if (i < value.Length && delim.Length > 0)
					{
						string delimVal = value.Substring(i, delim.Length);
						if (delimVal != delim)
							throw new FormatException();
						i += delim.Length;
					}
				}

				// After writing, the stream position is at the end, so it is rewound before
				// reading into ret.
				byte[] ret = new byte[ms.Length];
				ms.Seek(0, System.IO.SeekOrigin.Begin);
				ms.Read(ret, 0, ret.Length);
				return ret;
			}
			catch
			{
				throw new FormatException();
			}
		}

		/// <summary>
		/// Helper routine to convert hex digits to numbers.
		/// </summary>
		/// <param name="digit">One char numeric value.</param>
		/// <returns>Numeric value of the digit or -1 if it is not a hex digit.</returns>
		private static int xdigitvalue(char digit)
		{
			// Maps '0'-'9', 'a'-'f' and 'A'-'F' to 0-15; any other char gives -1.
			if (digit >= '0' && digit <= '9') return digit - '0';
			if (digit >= 'a' && digit <= 'f') return 10 + digit - 'a';
			if (digit >= 'A' && digit <= 'F') return 10 + digit - 'A';
			return -1;
		}

		/// <summary>
		/// Converts a HEX string to byte buffer.
		/// </summary>
		/// <param name="value">HEX string.</param>
		/// <returns>Buffer containing binary data represented by the source string.</returns>
		/// <exception cref="System.FormatException">String in invalid format.</exception>
		public static byte[] HexStringToBin(string value)
		{
			// Unlike the delimited overload, this accepts an odd number of digits and rejects any
			// non-hex character, including spaces. An empty string gives an empty array.
			try
			{
				MemoryStream ms = new MemoryStream();
				byte bits = 0;
				int i = 0;

				while (i < value.Length)
				{
					int chval = xdigitvalue(value[i++]);
					if (chval < 0)
						throw new Exception();
					// Shifts the previous nibble up. bits is cleared after each full byte, so it
					// never holds more than two digits.
					bits = (byte)((bits << 4) | chval);
					// i was already incremented, so an even i means a pair is complete; i > 0
					// always holds here.
					if (i > 0 && ((i % 2) == 0))
					{
						ms.WriteByte(bits);
						bits = 0;
					}
				}
				// With an odd length the last digit becomes a byte of its own as the low nibble,
				// so "ABC" gives {0xAB, 0x0C}.
				if ((i % 2) != 0)
					ms.WriteByte(bits);

				byte[] ret = new byte[ms.Length];
				ms.Seek(0, System.IO.SeekOrigin.Begin);
				ms.Read(ret, 0, ret.Length);
				return ret;
			}
			catch
			{
				throw new FormatException();
			}
		}

		/// <summary>
		/// Creates a new array from the source array with the new size.
		/// </summary>
		/// <param name="oldArray">Source array.</param>
		/// <param name="newSize">New array size.</param>
		/// <returns>Resized array.</returns>
		public static byte[] ResizeArray(byte[] oldArray, int newSize)
		{
			int oldSize = oldArray.Length;
			// Same size returns the very same instance, not a copy, so changes to the result also
			// reach the source.
			if (oldSize == newSize)
				return oldArray;

			byte[] newArray = new byte[newSize];
			// Growing zero-fills the tail and shrinking drops it: {1, 2, 3} resized to 5 gives {1,
			// 2, 3, 0, 0}, and to 2 gives {1, 2}.
			int preserveLength = Math.Min(oldSize, newSize);
			if (preserveLength > 0)
				Array.Copy(oldArray, newArray, preserveLength);
			return newArray;
		}

		///	<summary>
		///	Resize the array and preserve the overall contents.
		///	</summary>
		///	<typeparam name="T">The type of the array.</typeparam>
		///	<param name="oldArray">The array to resize.</param>
		///	<param name="newSize">The new array size.</param>
		///	<returns>A new array with the contents of the old array, or the old array if the size is unchanged.</returns>
		public static T[] ResizeArrayT<T>(T[] oldArray, int newSize)
		{
			// Store and check old length
			int oldSize = oldArray.Length;
			// Same rule as ResizeArray: an unchanged size returns oldArray itself, and new slots
			// take default(T).
			if (oldSize == newSize) return oldArray;

			T[] newArray = new T[newSize];
			int preserveLength = Math.Min(oldSize, newSize);
			if (preserveLength > 0)
				Array.Copy(oldArray, newArray, preserveLength);
			return newArray;
		}

		/// <summary>
		/// Compare two byte buffers.
		/// Both of null or two equal length buffers with same content are equal.
		/// </summary>
		/// <param name="b1">First buffer.</param>
		/// <param name="b2">Second buffer.</param>
		/// <returns>True if the buffers are equal.</returns>
		public static bool MemCompare(byte[] b1, byte[] b2)
		{
			// Covers both the same instance and both null.
			if (b1 == b2)
				return true;
			if (b1 == null || b2 == null)
				return false;
			if (b1.Length != b2.Length)
				return false;
			// Lengths are equal here, so b1.Length bounds both buffers. Two empty arrays compare
			// with a count of 0 and are equal.
			return memcmp(b1, b2, new UIntPtr((uint)b1.Length)) == 0;
		}

		/// <summary>
		/// Adds a value to buffer. Buffer pointer is incremented the amount of bits added.
		/// </summary>
		/// <param name="buf">Bit buffer.</param>
		/// <param name="Value32">The value to add.</param>
		/// <param name="numBits">Number of bits to add.</param>
		/// <param name="curPt">Bit pointer.</param>
		/// <returns>Next bit pointer.</returns>
		public static int BitBufferAddValue(byte[] buf, uint Value32, int numBits, int curPt)
		{
			// curPt is copied, so the caller's variable is untouched and the advanced pointer
			// comes only from the return value.
			int ret = curPt;
			// Capacity is given in bits, so a 4-byte buffer allows 32 bits. A false result from
			// the native helper becomes an exception.
			if (NurApiDll.NurApiAddDWBitsToBuffer(buf, ref ret, Value32, numBits, buf.Length * 8) == false)
				throw new NurApiException("Bit buffer 32-bit addition error.");
			return ret;
		}

		/// <summary>
		/// Adds EBV value into buffer.
		/// </summary>
		/// <param name="buf">Buffer.</param>
		/// <param name="ebv">EBV value.</param>
		/// <param name="curPt">Bit pointer.</param>
		/// <returns>Next bit pointer.</returns>
		public static int BitBufferAddEBV32(byte[] buf, uint ebv, int curPt)
		{
			// Same copied pointer and bit-capacity rules as BitBufferAddValue.
			int ret = curPt;
			if (NurApiDll.NurApiAddEBV32(buf, ref ret, ebv, buf.Length * 8) == false)
				throw new NurApiException("Bit buffer: EBV addition failure.");
			return ret;
		}

		/// <summary>
		/// Checks if an error is a tag error.
		/// </summary>
		/// <param name="error">The error.</param>
		/// <returns>True if error is tag error.</returns>
		public static bool IsTagError(int error)
		{
			// Only these five native error codes count as tag errors. Every other code, including
			// 0, returns false.
			if (error == 3 ||
				error == 4 ||
				error == 11 ||
				error == 15 ||
				error == 66)
			{
				return true;
			}
			else
				return false;
		}

		#endregion
		#region Simple calls
		/// <summary>
		/// Runs a simple inventory.
		/// </summary>
		/// <returns>InventoryResponse.</returns>
		public NurApi.InventoryResponse SimpleInventory()
		{
			// Every device call first checks the handle and throws NurApiException if the API was
			// not created.
			if (hApi == INVALID_HANDLE_VALUE)
				throw new NurApiException("API not created");

			NurApi.InventoryResponse ir;
			ir = new NurApi.InventoryResponse();

			int ret = NurApiDll.NurApiSimpleInventory(hApi, ref ir);
			// NOTAG is treated as success, so the returned response may report no tags instead of
			// throwing.
			switch (ret)
			{
				case NurApiErrors.NOERROR:
				case NurApiErrors.NOTAG:
					// NOERROR or NOTAG == successful reply
					return ir;
				default:
					// All other errors
					throw new NurApiDotNet.NurApiException("NurApiSimpleInventory", ret);
			}
		}

		/// <summary>
		/// Runs a simple inventory. Inventory command waits for the reply from the device.
		/// </summary>
		/// <returns>InventoryResponse</returns>
		public NurApi.InventoryResponse Inventory()
		{
			return SimpleInventory();
		}

		/// <summary>
		/// Runs a simple inventory. Inventory command waits for the reply from the device.
		/// </summary>
		/// <param name="rounds">Rounds.</param>
		/// <param name="Q">Q.</param>
		/// <param name="session">Session.</param>
		/// <returns>InventoryResponse</returns>
		public NurApi.InventoryResponse Inventory(int rounds, int Q, int session)
		{
			if (hApi == INVALID_HANDLE_VALUE)
				throw new NurApiException("API not created");

			NurApi.InventoryResponse ir;
			ir = new NurApi.InventoryResponse();

			// Same error handling as SimpleInventory: only NOERROR and NOTAG return normally.
			int ret = NurApiDll.NurApiInventory(hApi, rounds, Q, session, ref ir);
			switch (ret)
			{
				case NurApiErrors.NOERROR:
				case NurApiErrors.NOTAG:
					// NOERROR or NOTAG == successful reply
					return ir;
				default:
					// All other errors
					throw new NurApiDotNet.NurApiException("NurApiInventory", ret);
			}
		}

		/// <summary>
		/// Inventory using select commands to match only tags with the parameters.
		/// </summary>
		/// <param name="rounds">Rounds.</param>
		/// <param name="Q">Q.</param>
		/// <param name="session">Session.</param>
		/// <param name="invertSelect">Set true to inverse the select match.</param>
		/// <param name="sBank">Select bank.</param>
		/// <param name="sAddress">Select start address.</param>
		/// <param name="sMaskBitLength">Select bits in mask.</param>
		/// <param name="sMask">Select mask.</param>
		/// <returns>InventoryResponse</returns>
		public NurApi.InventoryResponse InventorySelect(int rounds, int Q, int session, bool invertSelect,
			Byte sBank, UInt32 sAddress, int sMaskBitLength, byte[] sMask)
		{
			if (hApi == INVALID_HANDLE_VALUE)
				throw new NurApiException("API not created");

			NurApi.InventoryResponse ir;
			ir = new NurApi.InventoryResponse();

			// sMaskBitLength counts bits, not bytes; e.g. 12 bits span the first two bytes of
			// sMask.
			int ret = NurApiDll.NurApiInventorySelect32(hApi, rounds, Q, session, invertSelect, sBank, sAddress,
				sMaskBitLength, sMask, ref ir);

			switch (ret)
			{
				case NurApiErrors.NOERROR:
				case NurApiErrors.NOTAG:
					// NOERROR or NOTAG == successful reply
					return ir;
				default:
					// All other errors
					throw new NurApiDotNet.NurApiException("NurApiInventorySelect32", ret);
			}
		}

		/// <summary>
		/// Inventory using select commands to match only tags with the parameters.
		/// </summary>
		/// <param name="rounds">Rounds.</param>
		/// <param name="Q">Q.</param>
		/// <param name="session">Session.</param>
		/// <param name="invertSelect">Set true to inverse the select match.</param>
		/// <param name="epcBuffer">Byte array whith EPC values.</param>
		/// <returns>InventoryResponse</returns>
		public NurApi.InventoryResponse InventorySelectByEPC(int rounds, int Q, int session, bool invertSelect, byte[] epcBuffer)
		{
			if (hApi == INVALID_HANDLE_VALUE)
				throw new NurApiException("API not created");

			NurApi.InventoryResponse ir;
			ir = new NurApi.InventoryResponse();

			// The whole epcBuffer is passed with its byte length. A null buffer throws
			// NullReferenceException here, before the native call.
			int ret = NurApiDll.NurApiInventorySelectByEPC(hApi, rounds, Q, session, invertSelect,
				epcBuffer, (uint)epcBuffer.Length, ref ir);

			switch (ret)
			{
				case NurApiErrors.NOERROR:
				case NurApiErrors.NOTAG:
					// NOERROR or NOTAG == successful reply
					return ir;
				default:
					// All other errors
					throw new NurApiDotNet.NurApiException("NurApiInventorySelectByEPC", ret);
			}
		}

		/// <summary>
		/// Starts a new internal periodic inventory.
		/// </summary>
		/// <param name="rounds">Rounds. 0 is the default endless rounds.</param>
		/// <param name="Q">Q. 255 is the default value for the best performance.</param>
		/// <param name="session">Session. 255 is the default value for the best performance.</param>
		public void StartPeriodicInventory(int rounds, int Q, int session)
		{
			if (hApi == INVALID_HANDLE_VALUE)
				throw new NurApiException("API not created");

			// Unlike the inventory calls, any nonzero result throws, NOTAG included.
			int ret = NurApiDll.NurApiStartPeriodicInventory(hApi, rounds, Q, session);
			if (ret != NurApiErrors.NOERROR)
				throw new NurApiException("NurApiStartPeriodicInventory", ret);
		}

		/// <summary>
		/// Stops a running inventory.
		/// </summary>
		public void StopPeriodicInventory()
		{
			// Does not wait for the inventory thread to exit.
			StopPeriodicInventory(false);
		}

		/// <summary>
		/// Stops a running inventory.
		/// </summary>
		/// <param name="waitExit">True to wait for the inventoy thread to exit.</param>
		public void StopPeriodicInventory(Boolean waitExit)
		{
			if (hApi == INVALID_HANDLE_VALUE)
				throw new NurApiException("API not created");

			int ret = NurApiDll.NurApiStopPeriodicInventory(hApi, waitExit);
			if (ret != NurApiErrors.NOERROR)
				throw new NurApiException("NurApiStopPeriodicInventory", ret);
		}

		/// <summary>
		/// Checks if the periodic inventory is running.
		/// </summary>
		/// <returns>True if running.</returns>
		public Boolean IsPeriodicInventoryRunning()
		{
			if (hApi == INVALID_HANDLE_VALUE)
				throw new NurApiException("API not created");

			// Returns the native result directly; no error code is checked.
			return NurApiDll.NurApiIsPeriodicInventoryRunning(hApi);
		}

		/// <summary>
		/// Returns the current tag storage. Note that the storage can be updated while
		/// background notifications are running.
		/// </summary>
		/// <returns>TagStorage instance with tags added to the inventory.</returns>
		public TagStorage GetTagStorage()
		{
			if (hApi == INVALID_HANDLE_VALUE)
				throw new NurApiException("API not created");

			// The live shared instance, not a copy. UpdateTagStorage adds to it while holding a
			// lock on this object.
			return mTagStorage;
		}

		/// <summary>
		/// Fetches the tags and optionally clears the device storage.
		/// All tags in the new tagstorage must be
		/// released before making a new call. Therefore the released tags in last
		/// call should not be used any more. Note that only one tagstorage instance
		/// should be retrieved at once.
		/// </summary>
		/// <param name="includeMeta">True to include metadata.</param>
		/// <param name="tagsAdded">Returns the amount of new tags added to the local storage.</param>
		/// <returns>A new TagStorage instance with a snapshot of the current inventory.</returns>
		public TagStorage FetchTags(Boolean includeMeta, ref int tagsAdded)
		{
			if (hApi == INVALID_HANDLE_VALUE)
				throw new NurApiException("API not created");

			// The native call fills tagsAdded, but UpdateTagStorage resets it and recounts only
			// the tags added to the local storage.
			int ret = NurApiDll.NurApiFetchTags(hApi, includeMeta, ref tagsAdded);
			switch (ret)
			{
				case NurApiErrors.NOERROR:
				// NOTAG still runs the update, which copies whatever the module holds and then
				// clears it.
				case NurApiErrors.NOTAG:
					// NOERROR or NOTAG == successful reply
					return UpdateTagStorage(includeMeta, ref tagsAdded);
				default:
					// All other errors
					throw new NurApiDotNet.NurApiException("NurApiFetchTags", ret);
			}
		}

		/// <summary>
		/// Fetches the tags and optionally clears the device storage.
		/// All tags in the new tagstorage must be
		/// released before making a new call. Therefore the released tags in last
		/// call should not be used any more. Note that only one tagstorage instance
		/// should be retrieved at once.
		/// </summary>
		/// <param name="includeMeta">True to include metadata.</param>
		/// <returns>A new TagStorage instance with a snapshot of the current inventory.</returns>
		public TagStorage FetchTags(Boolean includeMeta)
		{
			// The count is discarded.
			int tagsAdded = 0;
			return FetchTags(includeMeta, ref tagsAdded);
		}

		/// <summary>
		/// Fetches the tags and clearsthe device storage.
		/// All tags in the new tagstorage must be
		/// released before making a new call. Therefore the released tags in last
		/// call should not be used any more. Note that only one tagstorage instance
		/// should be retrieved at once.
		/// </summary>
		/// <returns>A new TagStorage instance with a snapshot of the current inventory.</returns>
		public TagStorage FetchTags()
		{
			// Metadata is included.
			return FetchTags(true);
		}

		/// <summary>
		/// Clears the local tag storage.
		/// </summary>
		public void ClearTags()
		{
			if (hApi == INVALID_HANDLE_VALUE)
				throw new NurApiException("API not created");

			// Only the local storage is cleared. Tags held by the module stay there until the next
			// update copies and clears them.
			mTagStorage.Clear();
		}

		/// <summary>
		/// Clears the local tag storage and the locally stored TagIds.
		/// </summary>
		public void ClearTagsEx()
		{
			if (hApi == INVALID_HANDLE_VALUE)
				throw new NurApiException("API not created");

			// Local storage first, then ClearIdBuffer.
			mTagStorage.Clear();
			ClearIdBuffer();
		}

		/// <summary>
		/// Returns a native buffer of at least neededSize bytes that is reused across updates. It
		/// only grows: a smaller or equal request returns the existing block, and a larger one
		/// frees the old block before allocating anew. A pointer from an earlier call is therefore
		/// invalid after a growing call.
		/// </summary>
		private IntPtr AllocUpdateTagStorageMem(int neededSize)
		{
			// Strictly less, so an equal size reuses the block.
			if (hUpdateTagStorageMemLen < neededSize)
			{
				if (hUpdateTagStorageMem != IntPtr.Zero)
					Marshal.FreeHGlobal(hUpdateTagStorageMem);

				hUpdateTagStorageMem = Marshal.AllocHGlobal(neededSize);
				hUpdateTagStorageMemLen = neededSize;
			}

			return hUpdateTagStorageMem;
		}

		/// <summary>
		/// Same copy-and-clear sequence as UpdateTagStorage, but records use the TagData layout
		/// read through NurApiGetAllTagData.
		/// </summary>
		private TagStorage UpdateTagStorageOld(bool includeMeta, ref int tagsAdded)
		{
			if (hApi == INVALID_HANDLE_VALUE)
				throw new NurApiException("API not created");

			// The lock is taken on the storage instance read at entry, the same object
			// GetTagStorage hands out.
			TagStorage ts;
			// Lock the whole duration such that local tag consumers are not disturbed.
			lock (ts = mTagStorage)
			{
				try
				{
                    // Held until the finally block, which releases it on every exit, including the
                    // early return for an empty module.
                    NurApiDll.NurApiLockTagStorage(hApi, true);

                    tagsAdded = 0;

                    int tagsInModule = 0;
                    // Record size for the TagData layout. The buffer size and the pointer stride
                    // below both use it, so they must stay the same type.
                    int itemsize = Marshal.SizeOf(typeof(TagData));
                    int ret = NurApiDll.NurApiGetTagCount(hApi, ref tagsInModule);
                    if (ret != NurApiErrors.NOERROR)
                        throw new NurApiException("NurApiGetTagCount", ret);

                    // No tags: nothing is copied and no clear is sent.
                    if (tagsInModule == 0)
                        return mTagStorage; // No tags in module

                    // Allocate space for 1 tag more just in case.
                    // Device can add more tags in the meanwhile.
                    tagsInModule += 1;
                    IntPtr tagBuffer = AllocUpdateTagStorageMem(tagsInModule * itemsize);
                    // tagsInModule goes in as the capacity (count + 1) and comes back by ref; the
                    // loop walks the returned value.
                    ret = NurApiDll.NurApiGetAllTagData(hApi, tagBuffer, ref tagsInModule);
                    if (ret != NurApiErrors.NOERROR)
                        throw new NurApiException("NurApiGetAllTagData", ret);

                    for (int i = 0; i < tagsInModule; i++)
                    {
                        // Marshal PtrToStructure requires absolute position for the struct.
                        IntPtr ptr = new IntPtr(tagBuffer.ToInt64() + (i * itemsize));
                        // Record i starts i * itemsize bytes past tagBuffer.
                        TagData td = (TagData)Marshal.PtrToStructure(ptr, typeof(TagData));
                        // Only tags that AddTag reports as added are counted.
                        if (mTagStorage.AddTag(new Tag(this, ref td)))
                            ++tagsAdded;
                    }

                    // Clear tags after reading. This way we don't lose any tags read after clearing.
                    ret = NurApiDll.NurApiClearTags(hApi);
                    // A failed clear leaves the copied tags in the module as well as in the local
                    // storage.
                    if (ret != NurApiErrors.NOERROR)
                        throw new NurApiException("NurApiClearTags", ret);

                    return mTagStorage;
				}
				catch
				{
					throw;
				}
				finally
				{
					NurApiDll.NurApiLockTagStorage(hApi, false);
				}
			}
		}

		/// <summary>
		/// Updates the local tag storage with the tags stored in the device.
		/// TagDataEx structure will be used from native API version 2.6.x.
		/// </summary>
		/// <param name="includeMeta">True to fetch metadata.</param>
		/// <param name="tagsAdded">Returns the amount of new tags added to the local storage.</param>
		/// <returns>Tag storage.</returns>
		public TagStorage UpdateTagStorage(Boolean includeMeta, ref int tagsAdded)
		{
			// On the old native API records use the TagData layout and NurApiGetAllTagData. That
			// path does its own handle check.
			if (oldNative)
				return UpdateTagStorageOld(includeMeta, ref tagsAdded);

			if (hApi == INVALID_HANDLE_VALUE)
				throw new NurApiException("API not created");

			// The lock is held on the storage instance read at entry. Consumers of GetTagStorage
			// should lock the same object to see a consistent set.
			TagStorage ts;
			// Lock the whole duration such that local tag consumers are not disturbed.
			lock (ts = mTagStorage)
			{
				// The native tag storage stays locked for the whole copy-and-clear sequence. The
				// finally block releases it on every exit, including the early return for an empty
				// module and any exception.
				try
				{
					// Only reading.
					NurApiDll.NurApiLockTagStorage(hApi, true);

					// Reset here, so a value already written through the same ref (by
					// NurApiFetchTags, for instance) is replaced by the count of tags added to the
					// local storage.
					tagsAdded = 0;

					int tagsInModule = 0;
					int itemsize = Marshal.SizeOf(typeof(TagDataEx));
					int ret = NurApiDll.NurApiGetTagCount(hApi, ref tagsInModule);
					if (ret != NurApiErrors.NOERROR)
						throw new NurApiException("NurApiGetTagCount", ret);

					// With an empty module nothing is copied and no clear is sent, so the shared
					// storage comes back unchanged.
					if (tagsInModule == 0)
						return mTagStorage; // No tags in module

					// Allocate space for 1 tag more just in case
					// Device can add more tags in the meanwhile.
					tagsInModule += 1;
					// tagsInModule now holds the buffer capacity in records, one more than
					// counted; e.g. 10 counted tags give 11 * itemsize bytes.
					IntPtr tagBuffer = AllocUpdateTagStorageMem(tagsInModule * itemsize);
					// itemsize is passed so the native side writes records at the TagDataEx stride
					// this loop reads back. tagsInModule goes in as the capacity and comes back by
					// ref, and the loop walks the returned value.
					ret = NurApiDll.NurApiGetAllTagDataEx(hApi, tagBuffer, ref tagsInModule, (uint)itemsize);
					if (ret != NurApiErrors.NOERROR)
						throw new NurApiException("NurApiGetAllTagData", ret);

					for (int i = 0; i < tagsInModule; i++)
					{
						// Marshal PtrToStructure requires absolute position for the struct.
						IntPtr ptr = new IntPtr(tagBuffer.ToInt64() + (i * itemsize));
						// Record i starts i * itemsize bytes past tagBuffer; with itemsize S the
						// third record sits at offset 2S.
						TagDataEx td = (TagDataEx)Marshal.PtrToStructure(ptr, typeof(TagDataEx));
						// Only tags that AddTag reports as added are counted.
						if (mTagStorage.AddTag(new Tag(this, ref td)))
							++tagsAdded;
					}

					// Clear tags after reading. This way we don't lose any tags read after clearing.
					ret = NurApiDll.NurApiClearTags(hApi);
					// If clearing fails, the copied tags are already in the local storage while
					// the module still holds them, so the next update reads them again.
					if (ret != NurApiErrors.NOERROR)
						throw new NurApiException("NurApiClearTags", ret);

					return mTagStorage;
				}
				catch
				{
					throw;
				}
				finally
				{
					NurApiDll.NurApiLockTagStorage(hApi, false);
				}
			}
		}

		/// <summary>
		/// Special treatment for the old library
		/// </summary>
		/// <param name="tagsAdded">Returns the amount of new tags added to the local storage.</param>
		/// <returns>Tag storage.</returns>
		private TagStorage UpdateTagStorageOld(ref int tagsAdded)
		{
			if (hApi == INVALID_HANDLE_VALUE)
				throw new NurApiException("API not created");

			// Same sequence as the other TagData path: lock the local instance, lock native
			// storage, copy, clear, then unlock in finally.
			TagStorage ts;
			// Lock the whole duration such that local tag consumers are not disturbed.
			lock (ts = mTagStorage)
			{
				try
				{
					// Only reading.
					NurApiDll.NurApiLockTagStorage(hApi, true);

					tagsAdded = 0;

					int tagsInModule = 0;
					int itemsize = Marshal.SizeOf(typeof(TagData));
					int ret = NurApiDll.NurApiGetTagCount(hApi, ref tagsInModule);
					if (ret != NurApiErrors.NOERROR)
						throw new NurApiException("NurApiGetTagCount", ret);

					if (tagsInModule == 0)
						return mTagStorage; // No tags in module

					// Allocate space for 1 tag more just in case
					// Device can add more tags in the meanwhile.
					tagsInModule += 1;
					IntPtr tagBuffer = AllocUpdateTagStorageMem(tagsInModule * itemsize);
					// tagsInModule is the capacity on entry and the returned count on exit.
					ret = NurApiDll.NurApiGetAllTagData(hApi, tagBuffer, ref tagsInModule);
					if (ret != NurApiErrors.NOERROR)
						throw new NurApiException("NurApiGetAllTagData", ret);

					for (int i = 0; i < tagsInModule; i++)
					{
						// Marshal PtrToStructure requires absolute position for the struct.
						IntPtr ptr = new IntPtr(tagBuffer.ToInt64() + (i * itemsize));
						// Offsets use the TagData size the buffer was allocated with.
						TagData td = (TagData)Marshal.PtrToStructure(ptr, typeof(TagData));
						if (mTagStorage.AddTag(new Tag(this, ref td)))
							++tagsAdded;
					}

					// Clear tags after reading. This way we don't lose any tags read after clearing.
					ret = NurApiDll.NurApiClearTags(hApi);
					if (ret != NurApiErrors.NOERROR)
						throw new NurApiException("NurApiClearTags", ret);

					return mTagStorage;
				}
				catch
				{
					throw;
				}
				finally
				{
					NurApiDll.NurApiLockTagStorage(hApi, false);
				}
			}
		}
		#endregion
	}
}
