using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;

namespace NurApiDotNet
{
    /// <summary>
    /// Managed .Net-wrapper for the native Nur API library (=NurApiDLL.dll)
    /// which commnicates with a connected NUR-module via an serial port.
    /// </summary>
    public partial class NurApi
    {
        //PROPERTIES

        #region Developer interface

        /// <summary>
        /// Inventory round type. (Don't use this, use inventory reads)
        /// </summary>
        public int InventorySession
        {
            get
            {
                // Only the flagged part of the setup is requested, and only this field of the
                // result is used.
                return GetModuleSetup(SETUP_INVSESSION).inventorySession;
            }
            set
            {
                // Each setter sends the whole structure, but the flag passed to SetModuleSetup
                // limits the change to this one field. The other values are left as they are.
                ModuleSetup set = GetSetup();
                set.inventorySession = value;
                // The flag must match the field assigned above, or the module applies a different
                // value than the one that was set.
                SetModuleSetup(SETUP_INVSESSION, ref set);
                ReleaseSetup(set);
            }
        }


        /// <summary>
        /// Inventory round size. If set zero, module will adjust
        /// the round size.
        /// </summary>
        public int InventoryRounds
        {
            get
            {
                return GetModuleSetup(SETUP_INVROUNDS).inventoryRounds;
            }
            set
            {
                ModuleSetup set = GetSetup();
                set.inventoryRounds = value;
                SetModuleSetup(SETUP_INVROUNDS, ref set);
                ReleaseSetup(set);
            }
        }


        /// <summary>
        /// Antenna bit mask for antenna switching. The bits
        /// defines which antennas are switched sequentially. NUR_SETUP_ANTMASK_A0,
        /// NUR_SETUP_ANTMASK_A1, NUR_SETUP_ANTMASK_A2 or NUR_SETUP_ANTMASK_A3.
        /// </summary>
        public int AntennaMask
        {
            get
            {
                return GetModuleSetup(SETUP_ANTMASK).antennaMask;
            }
            set
            {
                ModuleSetup set = GetSetup();
                set.antennaMask = value;
                SetModuleSetup(SETUP_ANTMASK, ref set);
                ReleaseSetup(set);
            }
        }


        /// <summary> Timeout for scan key mode (milliseconds) [20..65535]. </summary>
        public int ScanSingleTriggerTimeout
        {
            get
            {
                return GetModuleSetup(SETUP_SCANSINGLETO).scanSingleTriggerTimeout;
            }
            set
            {
                ModuleSetup set = GetSetup();
                set.scanSingleTriggerTimeout = value;
                SetModuleSetup(SETUP_SCANSINGLETO, ref set);
                ReleaseSetup(set);
            }
        }

        /// <summary> Timeout for continuous ID reading trigger mode.
        /// (milliseconds) [20..65535] </summary>
        public int InventoryTriggerTimeout
        {
            get
            {
                return GetModuleSetup(SETUP_INVENTORYTO).inventoryTriggerTimeout;
            }
            set
            {
                ModuleSetup set = GetSetup();
                set.inventoryTriggerTimeout = value;
                SetModuleSetup(SETUP_INVENTORYTO, ref set);
                ReleaseSetup(set);
            }
        }

        /// <summary>
        /// Current selected antenna. Selected antenna can be used in antenna mask.
        /// </summary>
        public int SelectedAntenna
        {
            get
            {
                return GetModuleSetup(SETUP_SELECTEDANTENNA).selectedAntenna;
            }
            set
            {
                ModuleSetup set = GetSetup();
                set.selectedAntenna = value;
                SetModuleSetup(SETUP_SELECTEDANTENNA, ref set);
                ReleaseSetup(set);
            }
        }

        /// <summary>
        /// Operational flags mask for controlling special features (only used
        /// with ModuleSetup.opFlags field). Warning this is a low level 
        /// flag fields that should not be recklessly set.
        /// </summary>
        public int OpFlags
        {
            get
            {
                // The native field is unsigned. The cast keeps the bit pattern, so a value with
                // the top bit set comes back negative.
                return (int)(GetModuleSetup(SETUP_OPFLAGS).opFlags);
            }
            set
            {
                ModuleSetup set = GetSetup();
                // The cast back to uint keeps the same bits, so a negative int round-trips to the
                // same mask.
                set.opFlags = (uint)value;
                SetModuleSetup(SETUP_OPFLAGS, ref set);
                ReleaseSetup(set);
            }
        }

        /// <summary>
        /// Baud rate for the serial interface. See API guide for all baudrates. 2 = 115200 baud, 4 = 128000 baud,
        /// 11 = 921600 baud. Module must be restored with factory default baudrate (2) after discovery.
        /// </summary>
        public int BaudRate
        {
            get
            {
                return GetBaudrate();
            }
            set
            {
                SetBaudrate(value);
            }
        }

        /// <summary>
        /// Get real baud rate value (e.g 128000)
        /// </summary>
        public int RealBaudRate
        {
            get
            {
                return GetRealBaudrate();
            }
            set
            {
                SetRealBaudrate(value);
            }
        }

        /// <summary> Inventory target. </summary>
        public int InventoryTarget
        {
            get
            {
                return GetModuleSetup(SETUP_INVTARGET).inventoryTarget;
            }
            set
            {
                ModuleSetup set = GetSetup();
                set.inventoryTarget = value;
                SetModuleSetup(SETUP_INVTARGET, ref set);
                ReleaseSetup(set);
            }
        }

        /// <summary> Epc length filtering, only set EPCs with certain word length are inventoried.
        /// Set length is counted in words (16bit). Set to 0 to accept tags with any length.</summary>
        public int InventoryEpcLength
        {
            get
            {
                return GetModuleSetup(SETUP_INVEPCLEN).inventoryEpcLength;
            }
            set
            {
                ModuleSetup set = GetSetup();
                set.inventoryEpcLength = value;
                SetModuleSetup(SETUP_INVEPCLEN, ref set);
                ReleaseSetup(set);
            }
        }

        /// <summary> Read filter for tags based on rssi to select whether to
        /// read the tag or not. </summary>
        public RssiFilter ReadRssiFilter
        {
            get
            {
                return GetModuleSetup(SETUP_READRSSIFILTER).readRssiFilter;
            }
            set
            {
                ModuleSetup set = GetSetup();
                set.readRssiFilter = value;
                SetModuleSetup(SETUP_READRSSIFILTER, ref set);
                ReleaseSetup(set);
            }
        }

        /// <summary> Write Filter for tags based on rssi to select whether to
        /// write to (file) the tag or not. </summary>
        public RssiFilter WriteRssiFilter
        {
            get
            {
                return GetModuleSetup(SETUP_WRITERSSIFILTER).writeRssiFilter;
            }
            set
            {
                ModuleSetup set = GetSetup();
                set.writeRssiFilter = value;
                SetModuleSetup(SETUP_WRITERSSIFILTER, ref set);
                ReleaseSetup(set);
            }
        }

        /// <summary> Filter tags in inventory based on inventory mode specific rssi value </summary>
        public RssiFilter InventoryRssiFilter
        {
            get
            {
                return GetModuleSetup(SETUP_INVRSSIFILTER).inventoryRssiFilter;
            }
            set
            {
                ModuleSetup set = GetSetup();
                set.inventoryRssiFilter = value;
                SetModuleSetup(SETUP_INVRSSIFILTER, ref set);
                ReleaseSetup(set);
            }
        }

        /// <summary> READ timeout defines the value for READ operation timeout. </summary>
        public int ReadTimeout
        {
            get
            {
                return GetModuleSetup(SETUP_READTIMEOUT).readTO;
            }
            set
            {
                ModuleSetup set = GetSetup();
                set.readTO = value;
                SetModuleSetup(SETUP_READTIMEOUT, ref set);
                ReleaseSetup(set);
            }
        }

        /// <summary> WRITE timeout defines the value for WRITE operation timeout. </summary>
        public int WriteTimeout
        {
            get
            {
                return GetModuleSetup(SETUP_WRITETIMEOUT).writeTO;
            }
            set
            {
                ModuleSetup set = GetSetup();
                set.writeTO = value;
                SetModuleSetup(SETUP_WRITETIMEOUT, ref set);
                ReleaseSetup(set);
            }
        }

        /// <summary> LOCK timeout defines the value for LOCK operation timeout. </summary>
        public int LockTimeout
        {
            get
            {
                return GetModuleSetup(SETUP_LOCKTIMEOUT).lockTO;
            }
            set
            {
                ModuleSetup set = GetSetup();
                set.lockTO = value;
                SetModuleSetup(SETUP_LOCKTIMEOUT, ref set);
                ReleaseSetup(set);
            }
        }

        /// <summary> KILL timeout defines the value for KILL operation timeout. </summary>
        public int KillTimeout
        {
            get
            {
                return GetModuleSetup(SETUP_KILLTIMEOUT).killTO;
            }
            set
            {
                ModuleSetup set = GetSetup();
                set.killTO = value;
                SetModuleSetup(SETUP_KILLTIMEOUT, ref set);
                ReleaseSetup(set);
            }
        }

        /// <summary> Set inventory period and warm / cold performance of the module. </summary>
        public int PeriodSetup
        {
            get
            {
                // Because GetInventoryPeriod throws on failure, this 0 is never returned as a
                // period level.
                int level = 0;
                GetInventoryPeriod(ref level);
                return level;
            }
            set
            {
                SetInventoryPeriod(value, false);
            }
        }

        /// <summary> Set and store inventory period and warm / cold performance of the module. </summary>
        public int PeriodSetupSave
        {
            get
            {
                int level = 0;
                GetInventoryPeriod(ref level);
                return level;
            }
            set
            {
                SetInventoryPeriod(value, true);
            }
        }

        /// <summary> Per antenna power in dBm x 100.  Always returns and expects four ints 
        /// (for 4-antenna config). </summary>
        public int[] AntennaPower
        {
            get
            {
                return GetModuleSetup().perAntPower;
            }
            set
            {
                // The whole setup is read first so that perAntPower already exists as an array to
                // copy into. Only the per-antenna power flag is sent, so the other fields in the
                // structure are not applied.
                ModuleSetup setup = GetModuleSetup();
                // Exactly four values are required. SetModuleSetup rejects any perAntPower array
                // whose length is not 4, and the copy below writes into that four-entry array.
                if (value.Length != MAX_ANTENNAS)
                {
                    throw new NurApiException("Invalid number antennas.");
                }
                Array.Copy(value, setup.perAntPower, value.Length);
                SetModuleSetup(SETUP_PERANTPOWER, ref setup);
                ReleaseSetup(setup);
            }
        }

        /// <summary> Power offset in dBm.  Power offset is added to field values calculated 
        /// for logged tag locations. </summary>
        public int PowerOffset
        {
            get
            {
                return GetModuleSetup(SETUP_PERANTOFFSET).perAntOffset[0];
            }
            set
            {
                ModuleSetup setup = GetModuleSetup();
                // Only the first slot carries the offset and the other three are forced to zero.
                // The getter reads back only slot 0. For example, setting 3 sends {3, 0, 0, 0}.
                int[] offsets = new int[] { value, 0, 0, 0 };
                Array.Copy(offsets, setup.perAntOffset, offsets.Length);
                SetModuleSetup(SETUP_PERANTOFFSET, ref setup);
                ReleaseSetup(setup);
            }
        }

        /// <summary> Communications timeout in milliseconds. </summary>
        public uint CommTimeout
        {
            get
            {
                uint timeout = 0;

                // This native call reports success as a bool rather than an error code, unlike the
                // other calls in this class.
                if (NurApiDll.NurApiGetCommTimeout(hApi, ref timeout))
                {
                    return timeout;
                }
                else
                {
                    throw new NurApiException("Getting comm timeout failed.");
                }
            }
            set
            {
                // A nonzero return code is turned into an exception without the native code
                // attached.
                if (NurApiDll.NurApiSetCommTimeout(hApi, value) != ERROR_NONE)
                {
                    throw new NurApiException("Comm timeout set failed.");
                }
            }
        }
        #endregion



        /// <summary>
        /// Setup timeouts for read/write/etc operations. Will only
        /// set requested values and leaves others intact.
        /// Value 0 (zero) requests factory default.
        /// </summary>
        /// <param name="setupFlags">Logical OR'ed list of setups</param>
        /// <param name="setup">Structure holding the value(s)</param>
        /// <exception cref="NurApiException">NurApiException if setupFlags or
        /// setup has illegal values or if operation failed.</exception>
        public void SetModuleSetup(int setupFlags, ref ModuleSetup setup)
        {
            // Every public operation first checks that a native handle exists. No call is made on
            // an invalid handle.
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            //Check that timeout setups are not used with old natives
            if (oldNative && (setupFlags & OLD_NATIVE_FORBIDDEN_FLAGS) != 0)
                throw new NurApiException("Unsupported setup flags");

            //Check that perAntPower field is sufficient for setting
            if ((setupFlags & SETUP_PERANTPOWER) != 0)
            {
                // The native side receives a fixed-size structure, so a missing or wrong-length
                // array would not marshal as four entries.
                if (setup.perAntPower == null || setup.perAntPower.Length != MAX_ANTENNAS)
                    throw new NurApiException("Invalid setup.perAntPower field");
            }

            //Check that perAntOffset field is sufficient for setting
            if ((setupFlags & SETUP_PERANTOFFSET) != 0)
            {
                if (setup.perAntOffset == null || setup.perAntOffset.Length != MAX_ANTENNAS)
                    throw new NurApiException("Invalid setup.perAntOffset field");
            }

            // The managed structure size is passed along with the structure, so the native side
            // can check that the layouts match.
            int ret = NurApiDll.NurApiSetModuleSetup(hApi, (uint)setupFlags,
                ref setup, (uint)Marshal.SizeOf(setup));

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("NurApiSetModuleSetup", ret);
            }
        }


        /// <summary>
        /// Get timeouts for read/write/etc operations. 
        /// </summary>
        /// <param name="setupFlags">Logical OR'ed list of setups</param>
        /// <exception cref="NurApiException">NurApiException if operation failed.</exception>
        public ModuleSetup GetModuleSetup(int setupFlags)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            //Check that timeout setups are not used with old natives
            if (oldNative && (setupFlags & OLD_NATIVE_FORBIDDEN_FLAGS) != 0)
                throw new NurApiException("Unsupported setup flags");

            ModuleSetup setup = new ModuleSetup();
            int ret = NurApiDll.NurApiGetModuleSetup(hApi, (uint)setupFlags, ref setup, (uint)Marshal.SizeOf(setup));

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("NurApiGetModuleSetup", ret);
            }
            return setup;
        }

        /// <summary>
        /// Get all module setups for read/write/etc operations.
        /// </summary>
        /// <exception cref="NurApiException">NurApiException if operation failed.</exception>
        public ModuleSetup GetModuleSetup()
        {
            // SETUP_ALL asks for every field. The mask below removes the bits that old natives
            // reject, so the same call still works with them.
            int flags = SETUP_ALL;

            if (oldNative)
            {
                // These are cleared here instead of throwing, so a full read never trips the
                // forbidden-flags check in GetModuleSetup.
                flags &= ~0x01FC0000;
            }
            return GetModuleSetup(flags);
        }

        /// <summary>
        /// Get module firmware and hardware versions.
        /// </summary>
        /// <returns>ModuleVersions structure</returns>
        public ModuleVersions GetVersions()
        {
            int ret;
            byte mode = 0;
            ModuleVersions ver = new ModuleVersions();

            ver.mode = 'Z';

            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            if (oldNative)
                throw new NurApiException("Operation not supported");

            StringBuilder fw = new StringBuilder(MAX_CUSTOM_FREQS);
            StringBuilder hw = new StringBuilder(MAX_CUSTOM_FREQS);

            // The native call fills both builders and the mode byte. The builder capacity bounds
            // how long each version string can be.
            ret = NurApiDll.NurApiGetVersions(hApi, ref mode, fw, hw);

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("GetVersions", ret);
            }

            // The mode is returned as a single byte and shown as a character.
            ver.mode = (char)mode;
            ver.primaryVersion = fw.ToString();
            ver.secondaryVersion = hw.ToString();

            return ver;
        }

        /// <summary>
        /// Stores current volatile setups to EEPROM. These setups are
        /// are returned to default at device recycle without storing
        /// them to EEPROM or using SetupSaveFlags option with 
        /// ModuleSetup call. Included are
        /// inventory round type, round size, switching antenna mask, 
        /// and filtering options. These setups are also automatically
        /// stored to EEPROM on device shut down.
        /// </summary> 
        public void StoreCurrentSetup()
        {
            // This is the overload without arguments. It stores with the fixed flag value 15.
            StoreCurrentSetup(15);
        }

        /// <summary>
        /// Extended version that accepts flags to parametrize the storing 
        /// operation.
        /// </summary>
        /// <param name="flags">Flags, see SetupSaveFlags documentation.</param>
        public void StoreCurrentSetup(int flags)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            // The flags are narrowed to a byte, so only the low 8 bits reach the native call.
            int ret = NurApiDll.NurApiStoreCurrentSetupEx(hApi, (byte)flags);

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("NurApiStoreCurrentSetupEx", ret);
            }
        }

        /// <summary>
        /// Returns module to factory configuration state. This operation causes
        /// module to reset. All configurable setups have the default factory values.
        /// Please note, that this operation may be enabled or disabled from FactoryResetCode
        /// of SystemInfo structure.
        /// </summary>
        public void FactoryReset(UInt32 resetcode)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            // The reset code is passed through unchanged. Whether the reset is allowed depends on
            // the FactoryResetCode field of SystemInfo.
            int ret = NurApiDll.NurApiFactoryReset(hApi, resetcode);

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("NurApiFactoryReset", ret);
            }
        }



        /// <summary>
        /// Set extra sensor configurations.
        /// </summary>
        /// <param name="cfg">Configurations to set</param>
        public void SetSensorConfig(ref SensorConfig cfg)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            // Configuration structures are passed by reference with their managed size, the same
            // way as in the other get and set calls.
            int ret = NurApiDll.NurApiSetSensorConfig(hApi, ref cfg,
                (uint)Marshal.SizeOf(cfg));

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("NurApiSetSensorConfig", ret);
            }
        }



        /// <summary>
        /// Get extra sensor configurations.
        /// </summary>
        /// <returns>Current configuration.</returns>
        public SensorConfig GetSensorConfig()
        {
            SensorConfig cfg = new SensorConfig();

            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            int ret = NurApiDll.NurApiGetSensorConfig(hApi, ref cfg,
                (uint)Marshal.SizeOf(cfg));

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("NurApiGetSensorConfig", ret);
            }
            return cfg;
        }



        /// <summary>
        /// Get region name and frequency limits for selected frequency region.
        /// </summary>		
        public RegionInfo GetRegionInfo(int regionId)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            RegionInfo regInfo = new RegionInfo();

            int ret = NurApiDll.NurApiGetRegionInfo(hApi, regionId,
                ref regInfo,
                (uint)Marshal.SizeOf(regInfo));

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("NurApiGetRegionInfo", ret);
            }
            return regInfo;
        }

        /// <summary>
        /// Get region name and frequency limits for the current frequency region.
        /// </summary>		
        public RegionInfo GetRegionInfo()
        {
            // A region id of -1 asks for the region currently in use instead of a specific one.
            return GetRegionInfo(-1);
        }



        /// <summary> Get system info (serial, factory reset stuff).
        /// </summary>
        public SystemInfo GetSystemInfo()
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            SystemInfo info = new SystemInfo();

            int ret = NurApiDll.NurApiGetSystemInfo(hApi, ref info,
                (uint)Marshal.SizeOf(info));

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("NurApiGetSystemInfo", ret);
            }
            return info;
        }



        /// <summary> Get backscatter reader IC status. </summary>
        public ReaderInfo GetReaderInfo()
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            ReaderInfo info = new ReaderInfo();

            int ret = NurApiDll.NurApiGetReaderInfo(hApi, ref info,
                (uint)Marshal.SizeOf(info));

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("NurApiGetReaderInfo", ret);
            }
            return info;
        }



        /// <summary>
        /// For devices that support ethernet, you can query the IP configuration of
        /// NIC cards on device using GetEthConfig operation. 
        /// </summary>
        /// <returns>IP configuration settings, see EthConfig structure documentation.</returns>
        public EthConfig GetEthConfig()
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            EthConfig config = new EthConfig();

            int ret = NurApiDll.NurApiGetEthConfig(hApi, ref config,
                (uint)Marshal.SizeOf(config));

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("NurApiGetEthConfig", ret);
            }
            return config;
        }

        /// <summary>
        /// Sets IP configuration of of device NIC controller.
        /// </summary>
        /// <param name="ec">IP configuration settings</param>
        public void SetEthConfig(ref EthConfig ec)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            int ret = NurApiDll.NurApiSetEthConfig(hApi, ref ec, (uint)Marshal.SizeOf(ec));

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("SetEthConfig", ret);
            }
        }

        /// <summary>
        /// BroadCast a message containing a command, filter information, as well as relevant data
        /// to all module that are behind a NUR02 retransmitter.
        /// </summary>
        /// <param name="cmd">NUR_CMD Command (sbyte), see Table in firmware API document.</param>
        /// <param name="filterType">FILTER_TYPE (int): refer to FilterType table in firmware API document.</param>
        /// <param name="filterOp">FILTER_OP_T (int): refer to FilterOp table in firmware API document.</param>
        /// <param name="filterData">array of bytes[]: data to be filtered</param>
        /// <param name="filterSize">FILTER_SIZE, size of filtered field.</param>
        /// <param name="data">array of bytes[]: Actual data to be sent</param> 
        /// <param name="dataLength">Length of data</param>
        public void NurApiSendBroadcast(int cmd, int filterType, int filterOp, byte[] filterData, int filterSize, byte[] data, int dataLength)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            // The array lengths are passed exactly as the caller gives them. The filterSize and
            // dataLength values must describe the arrays that are passed.
            int ret = NurApiDll.NurApiSendBroadcast(hApi, cmd, filterType, filterOp, filterData, filterSize, data, dataLength);

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("NurApiSendBroadcast", ret);
            }
        }


        /// <summary>
        /// Produces beeping sound for desired frequency and duty cycle and 
        /// time period. May be disabled from the HWConfig EEPROM. Module
        /// startup self test will also fail if Beeper said to be present, 
        /// but is not connected. Parameter are frequency, time in milliseconds, 
        /// and duty cycle in percentages
        /// </summary>
        public void Beep(int frequency, int time, int duty)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            int ret = NurApiDll.NurApiBeep(hApi, frequency, time, duty);

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("NurApiBeep", ret);
            }
        }


        /// <summary>
        /// Produces default beeping sound.
        /// </summary>
        public void Beep()
        {
            // All-zero arguments ask the module for its default beep.
            Beep(0, 0, 0);
        }


        /// <summary>
        /// Query version information.
        /// </summary>
        /// <returns>Serial number string</returns>
        public string Ping()
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            // This capacity bounds the length of the returned serial string.
            StringBuilder sb = new StringBuilder(16);

            int ret = NurApiDll.NurApiPing(hApi, sb);

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("NurApiPing", ret);
            }
            return sb.ToString();
        }


        /// <summary>
        /// Write a title to save area (64 bytes). 
        /// </summary>
        public string Title
        {
            set
            {
                // The builder starts with the title text, and its capacity limits how much the
                // native side can write back.
                StringBuilder sb = new StringBuilder(value, SETUP_INVQ);

                int ret = NurApiDll.NurApiSetTitle(hApi, sb);

                if (ret != ERROR_NONE)
                {
                    throw new NurApiException("NurApiSetTitle", ret);
                }
            }
            get
            {
                // The title read back cannot exceed this builder's capacity.
                StringBuilder sb = new StringBuilder(SETUP_INVQ);

                int ret = NurApiDll.NurApiGetTitle(hApi, sb);
                if (ret != ERROR_NONE)
                {
                    throw new NurApiException("NurApiGetTitle", ret);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Get the value of Baudrate setting and the real baudrate value
        /// as baudrate type identifier and baudrate in bits per second.
        /// </summary>
        /// <param name="realbaudrate">Real baud rate value (e.g 128000)</param>
        private int GetBaudrate(ref int realbaudrate)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            // The native call returns both the setting index and the rate in bits per second.
            // Callers pick whichever one they need.
            int setting = 0;

            int ret = NurApiDll.NurApiGetBaudrate(hApi, ref setting, ref realbaudrate);

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("NurApiGetBaudrate", ret);
            }
            return setting;
        }


        /// <summary>
        /// Get the value of Baudrate setting.
        /// </summary>
        private int GetBaudrate()
        {
            // The real rate is fetched but thrown away, leaving only the setting index.
            int temp = 0;
            return GetBaudrate(ref temp);
        }


        /// <summary>
        /// Get real baud rate value (e.g 128000)
        /// </summary>
        private int GetRealBaudrate()
        {
            int realbaudrate = 0;

            GetBaudrate(ref realbaudrate);

            return realbaudrate;
        }


        /// <summary>
        /// Set the real baudrate value as baudrate in bps (e.g 115200)
        /// </summary>
        /// <param name="baudrate"></param>
        private void SetRealBaudrate(int baudrate)
        {
            // -1 marks "not found", because a valid setting is always an index into baudrates and
            // therefore zero or more.
            int setting = -1;

            // A rate's position in the baudrates table is the setting value the module uses. For
            // example, a rate stored at index 2 becomes setting 2. Because the loop has no break,
            // the last matching index wins if a rate appears twice.
            for (int i = 0; i < baudrates.Length; i++)
            {
                if (baudrate == baudrates[i])
                {
                    setting = i;
                }
            }
            // A rate that is not in the table is rejected here, before the module is contacted.
            if (setting == -1)
            {
                throw new NurApiException("Invalid baudrate argument " + baudrate);
            }

            // After this call the module runs at the new rate, so the connection must be reopened
            // at that rate.
            SetBaudrate(setting);
        }

        /// <summary>
        /// Set the baudrate setting in the module. After you have called this
        /// function, you must open a new connection to the module using new baudrate.
        /// See the Nur API documentation for valid values.
        /// </summary>
        /// <param name="setting"></param>
        private void SetBaudrate(int setting)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            int ret = NurApiDll.NurApiSetBaudrate(hApi, setting);

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("NurApiSetBaudrate", ret);
            }
        }


        /// <summary>
        /// Operation automatically determines a suitable channel hopping table based on base frequency, number of usable
        /// channels, channel spacing and dwell time of each channel. PauseTime defines the idle time between hopping.
        /// See API guide for details.
        /// This function also performs check sets required LBT, and sets the transmit
        /// level, and configures all proper frequencies. Custom
        /// region information is also returned.
        /// </summary>
        /// <param name="baseFreq">Base frequency in kHz</param>
        /// <param name="nChan">Number of channels[1...?]</param>
        /// <param name="chSpace">Channel spacing in kHz.</param>
        /// <param name="chTime">Transmitted on time on a channel in milliseconds.</param>
        /// <param name="pauseTime">Pause duration
        ///between transmission to different channels.</param>
        /// <param name="lf">Linkfrequency</param>
        /// <param name="Tari">Reference time interval</param>
        /// <param name="shuffle">Shuffle the hopping channels</param>
        public void BuildCustomHoptable(UInt32 baseFreq, UInt32 nChan, UInt32 chSpace, UInt32 chTime, UInt32 pauseTime, UInt32 lf, UInt32 Tari, bool shuffle)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            // Frequency arguments are in kHz and times are in milliseconds. The native side builds
            // the table and also returns the custom region information.
            int ret = NurApiDll.NurApiBuildCustomHoptable(hApi, baseFreq, nChan, chSpace, chTime, pauseTime, lf, Tari, shuffle);

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("BuildCustomHoptable", ret);
            }
        }

        /// <summary>
        /// Redefines the current custom hop table. Sending this operation in predefined region will also
        /// set the region to custom hoptable. Also pause time is automatically set to 
        /// 2000ms. You can control the Rx Low-pass filter by setting the value in Tari to 0xFFFFFFFF.
        /// </summary>
        /// <param name="freqArr">Frequencies kHz table</param>
        /// <param name="nChan">number of entries in frequency table</param>
        /// <param name="chTime">Transmit time on a channel in milliseconds</param>
        /// <param name="pauseTime">Pause between transmissions</param>
        /// <param name="lf">Linkfrequency</param>
        /// <param name="Tari">Reference time interval</param>
        public void SetCustomHoptable(UInt32[] freqArr, UInt32 nChan, UInt32 chTime, UInt32 pauseTime, UInt32 lf, UInt32 Tari)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            // nChan is passed separately from freqArr.Length and must not exceed the number of
            // entries in the array.
            int ret = NurApiDll.NurApiSetCustomHoptable(hApi, freqArr, nChan, chTime, pauseTime, lf, Tari);

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("SetCustomHoptable", ret);
            }
        }

        /// <summary>
        /// Redefines the current custom hop table. Sending this operation in predefined region will also
        /// set the region to custom hoptable. You can also set the (low/high/off) thresholds and transmit RF level.
        /// Reading NUR-05* with non-zero value in lbtThres (low, high, determine) will activate NUR-05*'s 
        /// LBT algorithm, which listens to the surounding RF noise before transmitting (applicable to ETSI).
        /// </summary>
        /// <param name="freqArr">Frequencies kHz table</param>
        /// <param name="maxTxLevel">is in the hundredths of volts (valid TX levels are 4 to 1200)</param>
        /// <param name="lbtThresh">Threshold level to activate LBT operation [0 - High,-2 - Low, 2 - Off, >0 threshold]</param>
        /// <param name="nChan">number of entries in frequency table</param>
        /// <param name="chTime">Transmit time on a channel in milliseconds</param>
        /// <param name="pauseTime">Pause between transmissions</param>
        /// <param name="lf">Linkfrequency</param>
        /// <param name="Tari">Reference time interval</param>
        public void SetCustomHoptableEx(UInt32[] freqArr, UInt32 nChan, UInt32 chTime, UInt32 pauseTime,
                                     UInt32 lf, UInt32 Tari, int lbtThresh, UInt32 maxTxLevel)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            // The extended hop table calls need native version 160 or later. Older natives are
            // rejected here, before any native call is made.
            if (natVersion < 160)
            {
                throw new NurApiException("Not supported");
            }

            // lbtThresh is signed because the values 0, -2 and 2 select the modes and any value
            // above zero is a threshold level.
            int ret = NurApiDll.NurApiSetCustomHoptableEx(hApi, freqArr, nChan, chTime, pauseTime, lf, Tari,
                                                           lbtThresh, maxTxLevel);

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("SetCustomHoptableEx", ret);
            }
        }

        /// <summary>
        /// Get Channels and other info regarding the hopping parameters.
        /// </summary>
        /// <returns>Structure containing hopping information.</returns>
        public CustomHoptable GetCustomHoptable()
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            CustomHoptable hopTable = new CustomHoptable();
            int ret = NurApiDll.NurApiGetCustomHoptable(hApi, ref hopTable);

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("GetCustomHoptable", ret);
            }
            return hopTable;
        }

        /// <summary>
        /// Get Channels and other info regarding the hopping parameters.
        /// This is like GetCustomHoptable, but includes LBT threshold and 
        /// maximum transmit level.
        /// </summary>
        /// <returns>Structure containing hopping information.</returns>
        public CustomHoptableEx GetCustomHoptableEx()
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            // This uses the same native version gate as SetCustomHoptableEx.
            if (natVersion < 160)
            {
                throw new NurApiException("Not supported");
            }

            CustomHoptableEx hopTable = new CustomHoptableEx();
            int ret = NurApiDll.NurApiGetCustomHoptableEx(hApi, ref hopTable);

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("GetCustomHoptableEx", ret);
            }
            return hopTable;
        }

        /// <summary>
        /// Turns on/off the extended carrier mode. In extended carrier mode module accepts data 
        /// signal. This has no effect on the active frequency, so this is not transponder 
        /// data sent on that RF. This mode can be used to chirp tags in LF regions or to send a data 
        /// using external modulator.
        /// Operation ends after 30 seconds or if the module is reset or API connection or stream 
        /// connection is closed. Notice that Switched (noLbt) CW mode is always available, regardless 
        /// of the module firmware.                   
        /// </summary>
        /// <param name="on">True sets extended carrier on, false off</param>
        public void SetExtendedCarrier(bool on)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            // The native version gate is shared with the extended hop table calls.
            if (natVersion < 160)
            {
                throw new NurApiException("Not supported");
            }

            // When turned on, the carrier stops by itself after 30 seconds, on a module reset, or
            // when the connection closes.
            int ret = NurApiDll.NurApiSetExtCarrier(hApi, on);

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("SetExtendedCarrier", ret);
            }
        }


        /// <summary>
        /// Start server. This works only when serial or USB connection is open to NUR-module.
        /// Setting up a server allows any client to be connected to the module. Socket server 
        ///is started listening to selected port.
        /// </summary>
        /// <param name="port">Port number</param>
        /// <param name="maxClients">maximum number of clients</param>
        public void StartServer(int port, int maxClients)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            // The server only works while a serial or USB connection to the module is open.
            int ret = NurApiDll.NurApiStartServer(hApi, port, maxClients);

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("NurApiStartServer", ret);
            }
        }

        /// <summary>
        /// Stop socket server. Due to many transmision options, this is probably very 
        /// rarely used.
        /// </summary>
        public void StopServer()
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            int ret = NurApiDll.NurApiStopServer(hApi);

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("NurApiStopServer", ret);
            }
        }



        /// <summary>
        /// Execute a custom command.  See native API guide for
        /// details.
        /// </summary>
        /// <param name="cmd">Command to execute</param>
        /// <param name="inbuffer">Input data</param>
        /// <param name="inbufferLen">Length of input data</param>
        /// <param name="outbuffer">Output data</param>
        /// <param name="bytesRet">Amount of bytes returned</param>
        public int CustomCmd(int cmd, byte[] inbuffer, UInt32 inbufferLen, ref byte[] outbuffer, ref UInt32 bytesRet)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            // outbuffer must not be null, because its Length is passed as the capacity. The native
            // side writes at most that many bytes, and bytesRet reports how many it actually
            // wrote.
            int ret = NurApiDll.NurApiCustomCmd(hApi, (byte)cmd, inbuffer, inbufferLen, outbuffer, (uint)outbuffer.Length, ref bytesRet);

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("NurApiCustomCmd", ret);
            }
            // Any error has already thrown, so this return value is always ERROR_NONE.
            return ret;
        }



        /// <summary>
        /// Execute a custom command.  See native API guide for
        /// details.
        /// </summary>
        /// <param name="cmd">Command to execute</param>
        /// <param name="inbuffer">Input data</param>
        /// <returns>Output data</returns>
        public byte[] CustomCmd(int cmd, byte[] inbuffer)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            byte[] response = new byte[SETUP_OPFLAGS];
            UInt32 responseLen = 0;
            // A null input is sent with length zero rather than being rejected.
            UInt32 inbLen = (uint)((inbuffer != null) ? inbuffer.Length : 0);

            // The response buffer has a fixed capacity. The native side reports the number of
            // bytes used in responseLen.
            int ret = NurApiDll.NurApiCustomCmd(hApi, (byte)cmd, inbuffer, inbLen, response, (uint)response.Length, ref responseLen);

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("NurApiCustomCmd", ret);
            }
            // The buffer is trimmed to the bytes actually returned. For example, a reply of 12
            // bytes gives a 12-entry array.
            return ResizeArray(response, (int)responseLen);
        }


        /// <summary>
        /// Get tuning result values and (optinally) sets tune response results to tune 
        /// configuration. TuneAntenna automatically determines and sets the power of the module,
        /// antenna mode and attenuator levels of AS3993 chip, to minimize the return loss at base 
        /// frequency used in current hopping table. Execution usually doesn’t take more than a few
        /// milliseconds.
        /// </summary>
        /// <param name="antenna">Selected antenna isn't currently used can be set to 0 </param>
        /// <param name="deepTune">Use false for TUNE_NORMAL (NUR<= 2.6.11) and >true for TUNE_DEEP (NUR >= 2.6.18)</param>
        /// <param name="saveResults">True saves results to the tuning configuration, false does not.</param>
        public int[] TuneAntenna(int antenna, bool deepTune, bool saveResults)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            if (oldNative)
                throw new NurApiException("Operation not supported");

            int ret;

            // The native call writes six result values, so the array must hold at least six.
            int[] results = new int[6];

            // The antenna argument is passed to the native call, and the documentation above says
            // it can be 0.
            ret = NurApiDll.NurApiTuneAntenna(hApi, antenna, deepTune, saveResults, results);

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("TuneAntenna", ret);
            }
            return results;
        }

        /// <summary> Restore tuning from the tuning configuration and sets the tuning for reading process.</summary>
        public void RestoreTuning(bool factoryReset)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            if (oldNative)
                throw new NurApiException("Operation not supported");

            int ret = NurApiDll.NurApiRestoreTuning(hApi, factoryReset);

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("RestoreTuning", ret);
            }
        }

        /// <summary> Get module capabilities, including modes supported, 
        /// TX ranges, attenuator steps, etc. </summary>
        /// <returns> DeviceCapabilities structure </returns>
        public DeviceCapabilites GetDeviceCaps()
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            if (oldNative)
                throw new NurApiException("Operation not supported");

            int ret;
            DeviceCapabilites caps = new DeviceCapabilites();
            NurDevCaps nCaps = new NurDevCaps();

            ret = NurApiDll.NurApiGetDeviceCaps(hApi, ref nCaps);

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("GetDeviceCaps", ret);
            }
            // Each capability is a single bit of flagSet1.
            caps.fm0 = (nCaps.flagSet1 & NUR_DC_RXDECFM0) != 0;
            caps.m2 = (nCaps.flagSet1 & NUR_DC_RXDECM2) != 0;
            caps.m4 = (nCaps.flagSet1 & NUR_DC_RXDECM4) != 0;
            caps.m8 = (nCaps.flagSet1 & NUR_DC_RXDECM8) != 0;
            caps.lf40k = (nCaps.flagSet1 & NUR_DC_RXLF40k) != 0;
            caps.lf80k = (nCaps.flagSet1 & NUR_DC_RXLF80k) != 0;
            caps.lf160k = (nCaps.flagSet1 & NUR_DC_RXLF160k) != 0;
            caps.lf256k = (nCaps.flagSet1 & NUR_DC_RXLF256k) != 0;
            caps.lf320k = (nCaps.flagSet1 & NUR_DC_RXLF320k) != 0;
            caps.lf640k = (nCaps.flagSet1 & NUR_DC_RXLF640k) != 0;
            caps.light = (nCaps.flagSet1 & NUR_DC_HASLIGHT) != 0;
            caps.tap = (nCaps.flagSet1 & NUR_DC_HASTAP) != 0;
            caps.beep = (nCaps.flagSet1 & NUR_DC_HASBEEP) != 0;
            caps.scanChan = (nCaps.flagSet1 & NUR_DC_CHSCANNER) != 0;
            caps.invRead = (nCaps.flagSet1 & NUR_DC_INVREAD) != 0;
            caps.perAntPower = (nCaps.flagSet1 & NUR_DC_ANTPOWER) != 0;
            caps.perAntOffset = (nCaps.flagSet1 & NUR_DC_POWEROFS) != 0;

            // These numeric capabilities are copied over unchanged.
            caps.maxTxdBm = nCaps.maxTxdBm;
            caps.txAttnStep = nCaps.txAttnStep;
            caps.maxTxmW = nCaps.maxTxmW;
            caps.txSteps = nCaps.txSteps;
            caps.szTagBuffer = nCaps.szTagBuffer;
            caps.maxAnt = nCaps.curCfgMaxAnt;
            caps.maxGPIO = nCaps.curCfgMaxGPIO;

            // Chip codes 1 and 2 have names. Any other code is kept in the text so it is not lost.
            if (nCaps.chipVersion == CHIPVER_AS3992)
                caps.chipVersion = "AS3992";
            else if (nCaps.chipVersion == CHIPVER_AS3993)
                caps.chipVersion = "AS3993";
            else
                caps.chipVersion = "unknown chip code " + nCaps.chipVersion;

            // Module types 1 to 3 have names. Any other value is kept in the text so it can still
            // be identified.
            if (nCaps.moduleType == MODULETYPE_NUR05W)
                caps.moduleType = "NUR05W";
            else if (nCaps.moduleType == MODULETYPE_NUR05WL)
                caps.moduleType = "NUR05WL";
            else if (nCaps.moduleType == MODULETYPE_NUR05WL2)
                caps.moduleType = "NUR05WL2";
            else
                caps.moduleType = "unknown module type " + nCaps.moduleType;

            caps.moduleConfigFlags = nCaps.moduleConfigFlags;

            return caps;
        }

        /// <summary> Get module firmware history version. 
        /// Only INFO level and lower messages are reported. 
        /// Use SetDebugLevel to set higher output levels.
        /// This replaces old GetFWType operation. </summary>
        /// <returns>History</returns>
        public string GetFWINFO()
        {
            // Command 0x1E is sent with no input data. The reply bytes are read as UTF-8 text.
            byte[] info = CustomCmd(0x1E, null);

            return System.Text.Encoding.UTF8.GetString(info, 0, info.Length);
        }

        /// <summary>
        /// Set inventory period
        /// </summary>
        /// <param name="level">period level</param> 
        /// <param name="save">save to flash flag</param>
        private void SetInventoryPeriod(int level, bool save)
        {
            // This starts as an error code, so an old native, which skips the call, ends up
            // throwing instead of silently doing nothing.
            int ret = 0x1005; //Undefined return value

            if (!oldNative)
            {
                ret = NurApiDll.NurApiSetInventoryPeriod(hApi, level, save);
            }

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("SetInventoryPeriod", ret);
            }
        }


        ///<summary> Get inventory period </summary>
        ///<param name="level">pointer to period level</param>
        private void GetInventoryPeriod(ref int level)
        {
            // Same approach as SetInventoryPeriod. Old natives always throw, and level is left
            // unchanged.
            int ret = 0x1005; //Undefined return value

            if (!oldNative)
            {
                ret = NurApiDll.NurApiGetInventoryPeriod(hApi, ref level);
            }

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("GetInventoryPeriod", ret);
            }
        }


        /// <summary> Clears the internal memory of the module. This increments the scan
        /// id count. At SetupSave option it's available to
        /// control if scans are reset to zero after buffer clear. 
        /// In continuous inventory mode, every clear is seen as a new scan. Clear operation
        /// will only clear memory, not statistics.
        /// </summary>
        public void ClearIdBuffer()
        {

            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            // The native call's return code is the only thing that decides success here.
            int ret = ret = NurApiDll.NurApiClearTags(hApi);

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("ClearIdBuffer", ret);
            }
        }

        /// <summary>
        /// Read module GPIO configuration
        /// </summary>
        /// <returns>array of GPIO port entries</returns>
        public GpioEntry[] GetGPIOConfig()
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            GpioConfig config = new GpioConfig();

            int ret = NurApiDll.NurApiGetGPIOConfig(hApi, ref config,
                (uint)Marshal.SizeOf(config));

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("NurApiGetGPIOConfig", ret);
            }

            // Only the first count entries are valid. The rest of the fixed-size native array is
            // not copied.
            GpioEntry[] entries = new GpioEntry[config.count];

            for (int i = 0; i < config.count; i++)
            {
                entries[i] = config.entries[i];
            }
            return entries;
        }


        /// <summary>
        /// Sets the new GPIO configuration
        /// </summary>
        /// <param name="config">New GPIO configuration</param>
        public void SetGPIOConfig(GpioEntry[] config)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            GpioConfig gconfig = new GpioConfig();

            // The native structure holds at most seven entries, so config must have no more than
            // seven. A longer array runs past the end of entries.
            gconfig.count = config.Length;
            // The array size must match the fixed size the native side expects, whatever length
            // config has.
            gconfig.entries = new GpioEntry[7];

            for (int i = 0; i < gconfig.count; i++)
            {
                gconfig.entries[i] = config[i];
            }

            int ret = NurApiDll.NurApiSetGPIOConfig(hApi, ref gconfig,
                (uint)Marshal.SizeOf(gconfig));

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("NurApiSetGPIOConfig", ret);
            }
        }


        /// <summary>
        /// Read module GPIO input/output status
        /// </summary>
        /// <param name="gpio">GPIO port number (zero based index)</param>
        /// <returns>GPIO status structure</returns>
        public GpioStatus GetGPIOStatus(int gpio)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            GpioStatus status = new GpioStatus();
            // The port number is zero-based.
            int ret = NurApiDll.NurApiGetGPIOStatus(hApi, gpio, ref status,
                (uint)Marshal.SizeOf(status));

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("NurApiGetGPIOStatus", ret);
            }
            return status;
        }


        /// <summary>
        /// Write module GPIO output status. Trying to set input port is legal but has 
        /// no effect on hardware
        /// </summary>
        /// <param name="gpio">GPIO port number (zero based index)</param>
        /// <param name="state">True level high, false is level low</param>
        public void SetGPIOStatus(int gpio, bool state)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            // Setting the level of an input port is accepted but has no effect on the hardware.
            int ret = NurApiDll.NurApiSetGPIOStatus(hApi, gpio, state);

            if (ret != ERROR_NONE)
            {
                throw new NurApiException("NurApiSetGPIOStatus", ret);
            }
        }



        /// <summary>
        /// Runs on a worker thread started by StartProgramApp or StartProgramBootloader. The
        /// mProgramApp flag chooses between the application image and the boot loader image. The
        /// native return value is not checked, so the caller gets no result code from this thread.
        /// Only an exception thrown by the call is caught, and it is logged.
        /// </summary>
        private void ProgrammingThread()
        {
            try
            {
                if (mProgramApp)
                    NurApiDll.NurApiProgramAppFile(hApi, mProgramFname);
                else
                    NurApiDll.NurApiProgramBootloaderFile(hApi, mProgramFname);
            }
            catch (Exception exp)
            {
                ELog("Program failure: " + exp.ToString());
            }
            // Clearing the thread field when the thread ends lets the next StartProgram call pass
            // its "Already programming" check. This runs whether or not the write succeeded.
            mProgrammingThread = null;
        }

        /// <summary>
        /// Write firmware to module. File content is first validated for proper format, 
        /// and then verified to module hardware type to avoid writing wrong firmware image
        /// to device. Operation checks also that module is not already using the exactly same 
        /// image than one being about to write. Firmware file parameter is a string (256 bytes).
        /// Fails if there already was previos programming going on in the module.
        /// </summary>		
        public void StartProgramApp(string fname)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            // Only one background write can run at a time. The field stays non-null until
            // ProgrammingThread has finished.
            if (mProgrammingThread != null)
                throw new NurApiException("Already programming");

            // Both fields are set before the thread starts, so ProgrammingThread reads the values
            // meant for this request.
            mProgramApp = true;
            mProgramFname = fname;
            mProgrammingThread = new Thread(new ThreadStart(ProgrammingThread));
            mProgrammingThread.Start();
        }

        /// <summary>
        /// Write boot loader to module. File content is first validated for proper format, 
        /// and then verified to module hardware type to avoid writing wrong firmware image
        /// to device. Operation checks also that module is not already using the exactly same 
        /// image that one being about to write. Firmware file parameter is a string (256 bytes).
        /// Fails if there already was previous programming going on in the module.
        /// </summary>
        public void StartProgramBootloader(string fname)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            if (mProgrammingThread != null)
                throw new NurApiException("Already programming");

            // Same sequence as StartProgramApp, except that the flag makes ProgrammingThread write
            // the boot loader instead of the application.
            mProgramApp = false;
            mProgramFname = fname;
            mProgrammingThread = new Thread(new ThreadStart(ProgrammingThread));
            mProgrammingThread.Start();
        }
    }
}
