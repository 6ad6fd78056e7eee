/*
 * Drives a serial pump controller from a Windows Forms control. Connect opens the port and starts
 * a background thread that repeatedly walks the registered parameter table, sends a read frame for
 * each entry and hands the reply to ProcessResponse. ProcessResponse converts the reply and raises
 * the matching event on the UI thread through Invoke. Callers choose what to poll with the
 * RegisterParameterUpdate overloads, tagging entries with an owner id so UnregisterParameter can
 * drop them together. Write methods build fixed-width values and go through SetParameter, which
 * counts a write as done only when the controller echoes the frame, and Disconnect stops the loop,
 * whose finally block closes the port.
 */
using System;
using System.Collections;
using System.Text;
using System.IO.Ports; 
using System.ComponentModel; 
using System.Windows.Forms;
using System.Threading;

namespace TaldaFen
{
    /// <summary>
    /// InitializeComponent only creates a container and sets scaling, so the control shows nothing
    /// by itself and is used only through its methods and events.
    /// </summary>
    public class TMU71: System.Windows.Forms.UserControl
    {
        /// <summary>
        /// These numbers are read through the address "999" rather than the unit address;
        /// RegisterParameterUpdate tags them that way and ProcessResponse decodes them in a
        /// separate branch.
        /// </summary>
        public enum CYMENEXExtendedParam
        {
            ChamberTemp = 900,
            InletTemp = 901,
            BaratronPressure = 902
        }
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Values are sent as three-digit zero-padded parameter numbers, so PumpStat 10 becomes
        /// "010"; on/off commands are written as "111111" or "000000" and read back through
        /// ConvertToBool.
        /// </summary>
        public enum TurboCommands
        {
            Heating = 1, // Start/Stop heating 
            Standby = 2, // Activate/Deactivate standby. 
            RUTime_ctr = 4, // Activate/Deactivate TMP Run– up Time Monitoring. 
            Error_ackn = 9,
            PumpStat = 10, // Start/Stop pumping station 
            VentEnbl = 12, // Enable/Disable venting 
            BrakeEnbl = 13, // Enable/Disable brake (some series). 
            MotorTMP = 23, // Turbomolecular pump TMP runs up as motor pump. Backing pump will be started after about 60 seconds. (some series) 
            ConfOut1 = 24, // NC Def. 011: Heating 
            OpModeBkP = 25, // Setting operating mode of backing pump: continuous or delay 
            OpModeTMP = 26, // Setting operating mode of turbomolecular pump: _ as operating mode for TMP controlled via Operating Mode 
            GasMode = 27, // Setting gas mode: heavy or light gas 
            OpmodeRem = 28, // Operating mode via RS485 or analogue interface 
            OpModeDrv = 29, // Starting behaviour of pumping station after restarting.
            VentMode = 30, // Venting mode behaviour for venting enabled and turbomolecular pump is then below minimum rotation speed.
            ConfOut4 = 32, // NC Def. 012: Backing Pump 
            ConfIO1 = 35, // Configuring independent I/O1_port (SubD: pin 9) featured in TIM_. 
            ConfIO2 = 36, // Configuring independent I/O2_port (SubD: pin 7) featured in TIM_.
            ConfA01 = 55 // Configuring analogue_output (TMU 071 P is always set to def.021: RO256).
        }

        /// <summary>
        /// SetIOConfig1 and SetIOConfig2 write these as the enum value zero-padded to six digits,
        /// so Heating goes out as "000002".
        /// </summary>
        public enum TurboConfigModes
        {
            AirCooling = 0, // Def. 202: AC PrW _ Air–cooling. 
            VentingValve = 1, // Def. 203: VVa _ Venting valve. 
            Heating = 2, // Def. 204: THe _ Heating device. 
            BackingPump = 3, // Def. 205: MPs _ Motor forepump. 
        }

        /// <summary>
        /// Writable settings; each Set method below checks a range and throws before anything is
        /// sent, then calls SetParameter with a fixed size.
        /// </summary>
        public enum TurboParameters
        {
            TMPRUTime = 700,    // Activation of a time–controlled TMP run–up. Limit time of TMP run–up programmable.
            SwitchPnt = 701,    // Switching point TMP–backing pump programmable (%).
            TMSSheatset = 704,  // Vent temperature setting programmable, it corresponds to the actual value at switch off of TMS.
            TMProt_set = 707,   // Set point for TMP rotation speed programmable (rpm).
            DrvPwr_set = 708,   // Required power of the frequency inverter programmable (Hz), TMP will always be operated with its rated speed (f = 1000 Hz).
            BKP_Poff = 710,     // Voltage value read at AI1 for LEYBOLD rotary vane pumps SOGEVAC rotary piston pumps SP 25.
            BKP_Pon = 711,      // Voltage value read at AI1 for LEYBOLD rotary vane pumps SOGEVAC rotary piston pumps SP 25.
            Stbyrotset = 717,   // Standby rotation speed programmable (% rated speed).                   
            Switch_pnt2 = 719,  // Low rotation speed level programmable (% rated speed): Turbo switched off, in addition venting valve closed or venting unit running ON, if activated.
            Vent_frequ = 720,   // Frequency output programmable for Vent–frequency–controlled pump delaying.
            Vent_time = 721,    // Vent time corresponds to the time the pumping station had to run to reach a pressure <2 hPa at TMP standstill.
            Gaugetype = 738,    // I/O configuration is fixed for TMU xxx x.
            Param_set = 794,    // DIANA use is requiring temperature and pressure signals during all the pumping cycle, there is the need to activate this function.
            Servicelin = 795,   // Displays TMP operating hours.
            Address = 797       // Setting the appropriate address. This address will then be valid.
        }

        /// <summary>
        /// Read-only values for polling; ProcessResponse converts only the flags, speeds, motor
        /// data and hours, and passes every other number as raw text to OnTurboParamChanged.
        /// </summary>
        public enum TurboStatusRequests
        {
            UnitRemoteControlled = 300,   // Unit remote Ctrl Status: No(0) / Yes(1)
            OilDefiec = 301,              // Oil level Ctrl operating device.
            RotSPAttained = 302,          // Switch point rotation speed: Not attained(0) / Attained(1)
            ErrorCode = 303,              // Error code.
            EDUOverTemp = 304,            // Electronic Drive Unit Status: Not overheat(0) / Overheat(1).
            TurboOverTemp = 305,          // Turbomolecular pump temperature status: below threshold(0) / above threshold(1).
            SetRotSpeedAttained = 306,    // Setting speed Status: No(0) / Yes(1)
            TurboAccelerates = 307,       // Turbomolecular pump rotation speed status: below threshold(0) / above threshold(1).
            SetRotSpd = 308,              // Setting speed (% rated speed).
            ActRotSpd = 309,              // Actual speed in Hz.
            MotorCurrent = 310,           // Motor current (Ampere/100) expressed in percentage of motor rated current.
            OperatingHours = 311,         // Operating hours EDU.
            EDUSoftwareVer = 312,         // EDU software version.
            MotorVoltage = 313,           // Motor voltage (Vol ts/100, for example 2.50 V) expressed in percentage of motor rated voltage.
            OpHoursEDU = 314,             // Operating hours this EDU.
            FinalRotSpeed = 315,          // Attainable final rotation speed (% rated speed).
            MotorPower = 316,             // Motor power (Watt) during the pumping cycle. If normal conditions detected power is ranging between 90 and 100%.
            CycCounter = 319,             // Pump–down cycle count.
            TMSActTemp = 331,             // TMS actual temperature.
            TMSsteady = 333,              // Steady–state temperature.
            TMSmaxTmp = 334,              // Max. temperature value.
            HeatType = 335,               // 0=strap 0–230 °C 1=plate 0–155 °C 2=plate 0–200 °C 3=plate 0–270 °C
            Pressure = 340,               // DIANA pressure signal from the TIM fed during the pumping cycle via serial interface.
            DrvName = 349,                // EDU drive name, actual value is: TMU 121.
            CtrName = 350,                // Name of the central unit, actual value is: TIM.040.
            CtrSoftw = 351                // Software version of the central unit.
        }

        /// <summary>
        /// SetVentMode writes the enum value padded to six digits, so On becomes "000002"; polled
        /// VentMode replies are passed on as an int.
        /// </summary>
        public enum TurboVentModes
        {
            Controlled = 0, // Venting function: pumping unit is switched off (depending on the turbomolecular pump rotation speed). 
            None = 1, // Venting function: pumping unit continues to run for venting enabled. 
            On = 2, // Venting function: pumping unit is switched on for venting enabled.
        }

        #region Delegates

        /// <summary>
        /// Used for numbers without a dedicated case in ProcessResponse; it receives the number as
        /// text and the raw reply string.
        /// </summary>
        public delegate void TurboParameterChanged(string paramNum, string paramVal);

        public delegate void Turbo_EDUOverTemperature(bool isOverTemperature);
        public delegate void Turbo_OverTemperature(bool isOverTemperature);
        public delegate void Turbo_MotorCurrent_Change(float motorCurrent);
        public delegate void Turbo_MotorVoltage_Change(float motorVoltage);
        public delegate void Turbo_MotorPower_Change(int motorPower);
        public delegate void Turbo_OperationalHours_Change(int operationalHours);
        public delegate void Turbo_RotationSpeed_Change(float rotationSpeed);
        public delegate void Turbo_FinalRotationSpeed_Change(int rotationSpeed);
        public delegate void Turbo_Standby(bool isOn);
        public delegate void Turbo_RunUpTimeMonitoring(bool isOn);
        public delegate void Turbo_PumpStation(bool isOn);
        public delegate void Turbo_VentingEnabled(bool isEnabled);
        public delegate void Turbo_RemoteOpMode(int mode);
        public delegate void Turbo_VentMode(int mode);
        public delegate void Turbo_ConfIO1(int mode);
        public delegate void Turbo_ConfIO2(int mode);
        public delegate void Turbo_MaxRunupTime_Change(int ramProgTime);
        public delegate void Turbo_RotSpeedSP_Change(int rotSpeedSwPnt);
        public delegate void Turbo_StandbyRotSpeedSet(int stbyRotSet);
        public delegate void Turbo_VentFrequency_Change(int ventFreq);
        public delegate void Turbo_VentTime_Change(int ventTime);
        public delegate void Turbo_Address_Change(int address);

        /// <summary>
        /// These carry values read through the "999" address; pressure arrives already divided by
        /// 1000.
        /// </summary>
        public delegate void MKSEXT_BaratronPressureChange(float torrValue);
        public delegate void MKSEXT_ChamberTempChange(int tempValue);
        public delegate void MKSEXT_InletTempChange(int tempValue);
        #endregion
        /// <summary>
        /// Unlike the other events, this one is called directly on the polling thread, not through
        /// Invoke, so its handlers run off the UI thread.
        /// </summary>
        public event TurboParameterChanged OnTurboParamChanged;

        /// <summary>
        /// The typed events are raised through Control.Invoke, so handlers run on the UI thread and
        /// the polling thread waits until they return.
        /// </summary>
        public event Turbo_EDUOverTemperature OnTurboEDUOverTempChange;
        public event Turbo_OverTemperature OnTurboOverTemp;
        public event Turbo_MotorCurrent_Change OnMotorCurrentChange;
        public event Turbo_MotorVoltage_Change OnMotorVoltageChange;
        public event Turbo_MotorPower_Change OnMotorPowerChange;
        public event Turbo_OperationalHours_Change OnOperationalHoursChange;
        public event Turbo_RotationSpeed_Change OnRotationSpeedChange;
        public event Turbo_FinalRotationSpeed_Change OnFinalRotationSpeedChange;
        public event Turbo_Standby OnTurboStandbyChange;
        public event Turbo_RunUpTimeMonitoring OnTurboRunUpMonitorChange;
        public event Turbo_PumpStation OnTurboPumpStationChange;
        public event Turbo_VentingEnabled OnTurboVentingEnabledChange;
        public event Turbo_RemoteOpMode OnTurboRemoteOpModeChange;
        public event Turbo_VentMode OnTurboVentModeChange;
        public event Turbo_ConfIO1 OnTurboConfigIO1Change;
        public event Turbo_ConfIO2 OnTurboConfigIO2Change;
        public event Turbo_MaxRunupTime_Change OnTurboMaximumRunupTimeChange;
        public event Turbo_RotSpeedSP_Change OnTurboRotationSpeedSP_Change;
        public event Turbo_StandbyRotSpeedSet OnTurboStandbyRotationSpeedSet_Change;
        public event Turbo_VentFrequency_Change OnTurboVentFrequency_Change;
        public event Turbo_VentTime_Change OnTurboVentTime_Change;
        public event Turbo_Address_Change OnTurboAddress_Change;

        public event MKSEXT_BaratronPressureChange OnMKSEXT_BaratronPressureChange;
        public event MKSEXT_ChamberTempChange OnMKSEXT_ChamberTempChange;
        public event MKSEXT_InletTempChange OnMKSEXT_InletTempChange;

        /// <summary>
        /// Created by Connect and set to null by ClosePort; TXData and RXData do nothing when it is
        /// null or closed, so requests then yield empty replies.
        /// </summary>
        private System.IO.Ports.SerialPort sp;
        /// <summary>
        /// Loop condition for the polling thread; Connect sets it and Disconnect clears it.
        /// </summary>
        private bool m_bPolling = true;
        private System.Threading.Thread m_gPollingThread;
        /// <summary>
        /// Pause in milliseconds after each full pass; each request also sleeps 250 ms, so a pass
        /// over four entries takes at least about 1.1 s.
        /// </summary>
        private int m_nInterval = 100;
        private System.Collections.ArrayList mArrayList = new ArrayList(10);
        private string m_sPortName = "";
        /// <summary>
        /// Registered parameters keyed by their parameter number, each holding the number, the owner
        /// id and the address it is polled with. Synchronized, so writes and Clone take its lock.
        /// </summary>
        private System.Collections.Hashtable m_gHash = Hashtable.Synchronized(new Hashtable(5));
        /// <summary>
        /// Set by BreakPolling to end the current pass early; SendRequests clears it at the end of
        /// every pass, so the next pass runs in full.
        /// </summary>
        private bool m_bAbort = false;
        /// <summary>
        /// Unit address placed at the start of every frame and compared with reply addresses; it is
        /// held as a string and used exactly as given.
        /// </summary>
        private string m_sAddress = "000";

        public TMU71()
        {
            InitializeComponent();
        }

		/// <summary>
		/// Accepts only text that parses to 1–255; other numbers are ignored without error and the
		/// old address stays, while text that does not parse turns into a generic exception. The
		/// address is stored as three digits, so "5" and "005" both give "005", and entries already
		/// registered keep the address they were registered with.
		/// </summary>
		public string Address
		{
			get
			{
				return m_sAddress;
			}
			set
			{
				try 
				{
					int addr = System.Convert.ToInt32(value);
					if (addr > 0 && addr <= 255)
					{
						m_sAddress = PadString(System.Convert.ToString(addr), 3);
					}
				}
				catch (Exception ex)
				{
                    ex.ToString();
					throw new Exception("Invalid address entered value must be between 1 and 255.");
				}
			}
		}

        /// <summary>
        /// Opens the port at 9600 baud, 8 data bits, no parity and one stop bit with RTS and DTR
        /// held low, empties both buffers, and only then starts the polling thread. Any failure,
        /// such as a busy or missing port, is written to the console and returns false; then no
        /// polling runs.
        /// </summary>
        public bool Connect(string strCommPort)
        {
            try
            {
                sp = new System.IO.Ports.SerialPort(strCommPort, 9600, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
                sp.WriteTimeout = 5000;
                sp.RtsEnable = false;
                sp.DtrEnable = false;
                sp.Disposed += new System.EventHandler(sp_Disposed);
                sp.Open();
                // Dropping bytes left from before the open keeps the first reply from being mixed
                // with stale data.
                sp.DiscardOutBuffer();
                sp.DiscardInBuffer();
                m_bPolling = true;
                m_sPortName = strCommPort;
                
                // A new Thread is a foreground thread by default, so it keeps the process alive
                // until Disconnect, or disposing the control, stops it.
                m_gPollingThread = new System.Threading.Thread(new System.Threading.ThreadStart(StartThreadCall));
                m_gPollingThread.Start();
                return true;
            }
            catch (Exception ex)
            {
                HandleError(ex.ToString());
                return false;
            }
        }

        private void sp_Disposed(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Runs on the polling thread: one pass over the table, then a pause, until m_bPolling is
        /// cleared. Any exception is written to the console, ends the loop, and the finally block
        /// always closes the port, so after an error polling does not resume until Connect is
        /// called again.
        /// </summary>
        public void StartThreadCall()
        {
            try
            {
                while (m_bPolling)
                {
                    SendRequests();
                    Thread.Sleep(m_nInterval);
                }
            }
            catch (ThreadAbortException ex)
            {
                ex.ToString();
            }
            catch (Exception ex)
            {
                HandleError(ex.ToString());
            }
            finally
            {
                ClosePort();                
            }
        }

        /// <summary>
        /// Clears the loop flag and the whole table, then aborts the thread if it is running and
        /// waits up to 5 s for it to end. The port is closed by the thread's finally block, not
        /// here, and because the table is emptied callers must register again after a new Connect.
        /// </summary>
        public void Disconnect()
        {
            m_bPolling = false;
            m_gHash.Clear();
            
            if (m_gPollingThread != null)
            {
                if (m_gPollingThread.IsAlive)
                {
                    m_gPollingThread.Abort();
                }
                m_gPollingThread.Join(5000);
            }
            m_gPollingThread = null;
        }

        /// <summary>
        /// Copies the table into an array first, so the loop walks a fixed snapshot while Register
        /// or Unregister calls on other threads change the table during the slow serial exchanges.
        /// The copy comes from a clone taken under the table's lock, so its count always fits.
        /// Each entry is read with its own stored address, and the reply goes to ProcessResponse
        /// with that same address, which decides how it is decoded.
        /// </summary>
        private void SendRequests()
        {
            Hashtable gHash = (Hashtable)m_gHash.Clone();
            int nCount = gHash.Count;
            Parameter[] mParams = new Parameter[nCount];

            gHash.Values.CopyTo(mParams, 0);
            for (int i = 0; i < nCount; i++)
            {
                if (m_bAbort)
                {
                    //  Abort has been called
                    //  Break out of polling sequence
                    break;
                }
                else
                {
                    string strParam = mParams[i].Number.ToString();
                    string strAddress = mParams[i].Address;
                    // An empty reply from a timeout still reaches ProcessResponse; the typed
                    // cases there skip empty strings.
                    ProcessResponse(mParams[i].Number, RequestParameter(strParam, strAddress), strAddress);
                }
            }
            m_bAbort = false;
        }

        /// <summary>
        /// Closes and forgets the port; an exception during close is dropped and the reference is
        /// cleared anyway, so TXData and RXData see null afterwards. A port that is already closed
        /// keeps its reference.
        /// </summary>
        private void ClosePort()
        {
            try
            {
                if (sp != null && sp.IsOpen)
                {
                    sp.Close();
                    sp = null;
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                ex.ToString();
                sp = null;
            }
            catch (Exception ex)
            {
                ex.ToString();
                sp = null;
            }
        }

        /// <summary>
        /// Writes to the console only; callers carry on as if the failed step had done nothing.
        /// </summary>
        private void HandleError(string Error)
        {
            System.Console.WriteLine(Error);
        }

        /// <summary>
        /// Stops only the pass in progress, after the request currently running; the next pass
        /// starts again from the first entry.
        /// </summary>
        public void BreakPolling()
        {
            m_bAbort = true;
        }

        /// <summary>
        /// Rebuilds the table without one owner's entries: the values are copied out, the table is
        /// emptied and every entry with a different owner is added back, keyed by its parameter
        /// number. An unknown owner id puts the same entries back.
        /// </summary>
        public void UnregisterParameter(int ownerId)
        {
            if (m_gHash != null && m_gHash.Count > 0)
            {
                // de-serialize first to temp array
                Parameter[] parms = new Parameter[m_gHash.Count];
                m_gHash.Values.CopyTo(parms, 0);

                // clear active list which we will build again
                m_gHash.Clear();

                int iLen = parms.Length;
                for (int k = 0; k < iLen; k++)
                {
                    if (parms[k].Owner != ownerId)
                    {
                        // add only parameter with no owner or other owners
                        m_gHash.Add(parms[k].Number, parms[k]);
                    }
                }
            }
        }

        /// <summary>
        /// Pins the entry to the "999" address regardless of the unit address, which routes its
        /// replies to ProcessResponse's extended branch. A number already in the table is ignored,
        /// so the first owner keeps it.
        /// </summary>
        public void RegisterParameterUpdate(TMU71.CYMENEXExtendedParam nParameter, int owner)
        {
            if (m_gHash != null && !m_gHash.ContainsKey((int)nParameter))
            {
                m_gHash.Add((int)nParameter, new Parameter((int)nParameter, owner, "999"));
            }
        }

        /// <summary>
        /// Captures the current unit address at registration time; a later Address change does not
        /// alter entries already in the table.
        /// </summary>
        public void RegisterParameterUpdate(TMU71.TurboParameters nParameter, int owner)
        {
            if (m_gHash != null && !m_gHash.ContainsKey((int)nParameter))
            {
                m_gHash.Add((int)nParameter, new Parameter((int)nParameter, owner, m_sAddress));
            }
        }

        /// <summary>
        /// Same rule as the other overloads: duplicates are ignored and the address is the one
        /// current at this call.
        /// </summary>
        public void RegisterParameterUpdate(TMU71.TurboStatusRequests nParameter, int owner)
        {
            if (m_gHash != null && !m_gHash.ContainsKey((int)nParameter))
            {
                m_gHash.Add((int)nParameter, new Parameter((int)nParameter, owner, m_sAddress));
            }
        }

        /// <summary>
        /// Commands can be polled too; ProcessResponse decodes their replies as on/off flags or
        /// mode numbers.
        /// </summary>
        public void RegisterParameterUpdate(TMU71.TurboCommands nParameter, int owner)
        {
            if (m_gHash != null && !m_gHash.ContainsKey((int)nParameter))
            {
                m_gHash.Add((int)nParameter, new Parameter((int)nParameter, owner, m_sAddress));
            }
        }

        /// <summary>
        /// Reads one value from the current unit address; the number may be given without leading
        /// zeros.
        /// </summary>
        public string RequestParameter(string ParamNumber)
        {
            return RequestParameter(ParamNumber, m_sAddress);
        }

        /// <summary>
        /// Sends one read frame and returns the data field of the reply, or an empty string on
        /// timeout, a short or unexpected reply, or any error. The frame is the address, "00", the
        /// number padded to three digits, "02=?", a three-digit checksum and CR; for address "001"
        /// and number 309 the body is "0010030902=?".
        /// </summary>
        public string RequestParameter(string ParamNumber, string address)
        {
            string strResult = "";

            try
            {
                // Create thread lock
                ThreadLockHelper.GetInstance().CreateLock();
                // Every read waits 250 ms before sending, which sets the floor of the polling
                // rate.
                Thread.Sleep(250);

                string strLength = "00"; // 2 chars no data sent
                string strData = "02=?";  // 4 chars
                string strCheckSum = "";  // 3 chars
                string strRecData = "";

                StringBuilder sBuilder = new StringBuilder();
                sBuilder.Append(address);
                sBuilder.Append(strLength);
                sBuilder.Append(PadString(ParamNumber, 3));
                sBuilder.Append(strData);

                // The appended "000\r" is a placeholder: CalculateCheckSum stops three characters
                // before the CR, so only the body is summed.
                int iCheckSum = CalculateCheckSum(sBuilder.ToString() + "000\r");
                string checkSumString = System.Convert.ToString(iCheckSum);

                // Pads the checksum to three digits, so 7 becomes "007" and 42 becomes "042".
                if (iCheckSum < 10)
                    checkSumString = "00" + checkSumString;
                else if (iCheckSum < 100)
                    checkSumString = "0" + checkSumString;

                sBuilder.Append(checkSumString);
                sBuilder.Append("\r");

                TXData(sBuilder.ToString().ToCharArray());
                strRecData = RXData();

                // A usable reply has more than 14 characters: address at 0–2, command at 3–4,
                // number at 5–7, data length at 8–9 and data from 10. For "0011030906000123" the
                // length is 6 and the result is "000123".
                if (strRecData.CompareTo("") != 0 &&
                    strRecData.Length > 14)
                {
                    string strParameterCommand = strRecData.Substring(3, 2);
                    string strAddressFound = strRecData.Substring(0, 3);

                    // Replies carrying the unit address count only with command "10"; the
                    // comparison uses the current m_sAddress, not the address argument.
                    if (strAddressFound.CompareTo(m_sAddress) == 0
                        && strParameterCommand.CompareTo("10") == 0)
                    {
                        int nLength = System.Convert.ToInt32(strRecData.Substring(8, 2));
                        strResult = strRecData.Substring(10, nLength);
                    }
                    else if (strAddressFound.CompareTo("999") == 0)
                    {
                        int nLength = System.Convert.ToInt32(strRecData.Substring(8, 2));
                        strResult = strRecData.Substring(10, nLength);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
            finally
            {
                ThreadLockHelper.GetInstance().ReleaseLock();
            }
            return strResult;
        }

        /// <summary>
        /// Writes one value and returns true only if the controller echoes the exact frame back.
        /// The frame is the unit address, "10", the number padded to three digits, the size as two
        /// digits, the value zero-padded to the size, the checksum and CR; StartTurbo at address
        /// "001" gives the body "0011001006111111". Exceptions outside TXData and RXData propagate,
        /// but the lock is released in every case.
        /// </summary>
        public bool SetParameter(string ParamNumber, string Value, int Size)
        {
            try
            {
                // Create thread lock
                ThreadLockHelper.GetInstance().CreateLock();

                string strCommand = "10"; // 2 bytes
                string strLength = System.Convert.ToString(Size); // 2 bytes
                int i = 0;

                // Sizes 0–9 get one leading zero; this file passes only 3 or 6.
                if (Size < 10)
                    strLength = "0" + strLength;

                while (ParamNumber.Length < 3)
                {
                    ParamNumber = "0" + ParamNumber;
                }

                StringBuilder sBuilder = new StringBuilder();
                sBuilder.Append(m_sAddress);
                sBuilder.Append(strCommand);
                sBuilder.Append(ParamNumber);
                sBuilder.Append(strLength);

                // A value shorter than Size is zero-padded on the left, so "1" with size 3 becomes
                // "001"; a longer one is sent unchanged.
                if (Value.Length < Size)
                {
                    string strPad = "";
                    for (i = 0; i < Size - Value.Length; i++)
                    {
                        strPad += "0";
                    }
                    Value = strPad + Value;
                }

                sBuilder.Append(Value);
                int iCheckSum = CalculateCheckSum(sBuilder.ToString() + "000\r");
                string checkSumString = System.Convert.ToString(iCheckSum);

                if (iCheckSum < 10)
                    checkSumString = "00" + checkSumString;
                else if (iCheckSum < 100)
                    checkSumString = "0" + checkSumString;

                sBuilder.Append(checkSumString);
                sBuilder.Append("\r");

                TXData(sBuilder.ToString().ToCharArray());
                string sResponse = RXData();
                // RXData drops the CR, so it is added back before comparing with the sent frame.
                sResponse += "\r";

                return (sResponse.CompareTo(sBuilder.ToString()) == 0);
            }
            finally
            {
                // Release thread lock
                ThreadLockHelper.GetInstance().ReleaseLock();
            }
        }

        /// <summary>
        /// Sums the character codes from the start up to three characters before the first CR and
        /// returns the sum modulo 256; for "AB000\r" it adds 65 and 66 and returns 131. An empty
        /// string gives -1, and a string without a CR gives 0 because the loop never runs.
        /// </summary>
        private int CalculateCheckSum(string strData)
        {
            int nCheckSum = -1;

            if (strData.CompareTo("") != 0)
            {
                int nLen = strData.IndexOf('\r');
                char[] cChars = strData.ToCharArray();
                int checkSum = 0;
                for (int i = 0; i < (nLen - 3); i++)
                {
                    checkSum += System.Convert.ToByte(cChars[i]);
                }

                nCheckSum = checkSum % 256;
            }
            return nCheckSum;
        }

        /// <summary>
        /// Empties both buffers before sending so the next RXData sees only the reply to this
        /// frame; it does nothing if the port is null or closed, and write errors, including the 5
        /// s timeout, are only logged.
        /// </summary>
        public void TXData(char[] bData)
        {
            try
            {
                if( sp != null && sp.IsOpen )
                {
                    sp.DiscardInBuffer();
                    sp.DiscardOutBuffer();
                    sp.Write(bData, 0, bData.Length);
                }
            }
            catch (System.Exception ex)
            {
                HandleError(ex.Message);
            }
        }

        /// <summary>
        /// Busy-reads until a CR arrives or one second passes and returns the text before the first
        /// CR, without the CR; on timeout, a closed port or an error it returns an empty string.
        /// The 256-character buffer starts zeroed, and the CR lies inside the received part, so the
        /// returned text holds only received characters.
        /// </summary>
        public string RXData()
        {
            string strData = "";
            char[] cData = new char[256];
            for (int i = 0; i < cData.Length; i++)
                cData[i] = (char)0;

            int nOffset = 0;
            bool bHasData = false;

            try
            {
                if (sp != null && sp.IsOpen )
                {
                    // Ticks are 100 ns units, so 10,000,000 ticks is one second.
                    long nStart = System.DateTime.Now.Ticks;
                    //	Loop until 1 second has elapsed or data available
                    while (!bHasData && (System.DateTime.Now.Ticks - nStart) < 10000000)
                    {
                        int availableBytes = sp.BytesToRead;
                        int readBytes = sp.Read(cData, nOffset, availableBytes > 256 ? 256 : availableBytes);
                        if (readBytes > 0)
                        {
                            // calculate next read offset
                            nOffset += readBytes;

                            // check if end of command received
                            string strReceived = new string(cData);
                            // Only the text up to the first CR is kept; anything received after it
                            // is dropped.
                            if (strReceived.Contains("\r"))
                            {
                                int nCount = strReceived.IndexOf('\r');
                                while (nCount != -1)
                                {
                                    nCount++;
                                    if (nCount < strReceived.Length)
                                        nCount = strReceived.IndexOf('\r', nCount, strReceived.Length - nCount);
                                }

                                int nLen = strReceived.IndexOf('\r');
                                strData = strReceived.Substring(0, nLen);
                                bHasData = true;
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                HandleError(ex.Message);
            }
            return strData;
        }        

        /// <summary>
        /// Decodes a reply by its address: entries polled with the unit address go through the
        /// first switch, those polled with "999" through the second, and any other address is
        /// ignored. Typed events go through Invoke, so the control's handle must exist, and the
        /// polling thread blocks until handlers finish. An empty reply from a timeout raises no
        /// typed event, and an event with no handler is skipped.
        /// </summary>
        public void ProcessResponse(int nParameter, string strValue, string strAddress)
        {
            if (strAddress.CompareTo(m_sAddress) == 0)
            {
                switch (nParameter)
                {
                    // Flags come through ConvertToBool, so anything but "111111" is reported as
                    // false; an empty timeout reply raises nothing.
                    case (int)TurboCommands.Standby:
                        if (strValue.CompareTo("") != 0)
                            InvokeEvent(OnTurboStandbyChange, new object[] { ConvertToBool(strValue) });
                        break;

                    case (int)TurboCommands.RUTime_ctr:
                        if (strValue.CompareTo("") != 0)
                            InvokeEvent(OnTurboRunUpMonitorChange, new object[] { ConvertToBool(strValue) });
                        break;

                    case (int)TurboCommands.PumpStat:
                        if (strValue.CompareTo("") != 0)
                            InvokeEvent(OnTurboPumpStationChange, new object[] { ConvertToBool(strValue) });
                        break;

                    case (int)TurboCommands.VentEnbl:
                        if (strValue.CompareTo("") != 0)
                            InvokeEvent(OnTurboVentingEnabledChange, new object[] { ConvertToBool(strValue) });
                        break;

                    // Mode values are parsed as plain integers, so "000002" gives 2.
                    case (int)TurboCommands.OpmodeRem:
                        if (strValue.CompareTo("") != 0)
                            InvokeEvent(OnTurboRemoteOpModeChange, new object[] { System.Convert.ToInt32(strValue) });
                        break;

                    case (int)TurboCommands.VentMode:
                        if (strValue.CompareTo("") != 0)
                            InvokeEvent(OnTurboVentModeChange, new object[] { System.Convert.ToInt32(strValue) });
                        break;

                    case (int)TurboCommands.ConfIO1:
                        if (strValue.CompareTo("") != 0)
                            InvokeEvent(OnTurboConfigIO1Change, new object[] { System.Convert.ToInt32(strValue) });
                        break;

                    case (int)TurboCommands.ConfIO2:
                        if (strValue.CompareTo("") != 0)
                            InvokeEvent(OnTurboConfigIO2Change, new object[] { System.Convert.ToInt32(strValue) });
                        break;

                    // Status values are raised only when a reply arrived; an empty string from a
                    // timeout raises nothing.
                    case (int)TurboStatusRequests.EDUOverTemp:
                        if (strValue.CompareTo("") != 0)
                            InvokeEvent(OnTurboEDUOverTempChange, new object[] { ConvertToBool(strValue) });
                        break;

                    case (int)TurboStatusRequests.TurboOverTemp:
                        if (strValue.CompareTo("") != 0)
                            InvokeEvent(OnTurboOverTemp, new object[] { ConvertToBool(strValue) });
                        break;

                    case (int)TurboStatusRequests.ActRotSpd:
                        if (strValue.CompareTo("") != 0)
                            InvokeEvent(OnRotationSpeedChange, new object[] { System.Convert.ToSingle(strValue) });
                        break;
                    // Current and voltage arrive in hundredths: "000250" becomes 2.5.
                    case (int)TurboStatusRequests.MotorCurrent:
                        if (strValue.CompareTo("") != 0)
                            InvokeEvent(OnMotorCurrentChange, new object[] { System.Convert.ToSingle(strValue) / 100});
                        break;

                    // Hours and power are parsed as floats and truncated to int, so "000123" gives
                    // 123.
                    case (int)TurboStatusRequests.OperatingHours:
                        if (strValue.CompareTo("") != 0)
                            InvokeEvent(OnOperationalHoursChange, new object[] { (int)System.Convert.ToSingle(strValue) });
                        break;

                    case (int)TurboStatusRequests.MotorVoltage:
                        if (strValue.CompareTo("") != 0)
                            InvokeEvent(OnMotorVoltageChange, new object[] { System.Convert.ToSingle(strValue) / 100 });
                        break;

                    case (int)TurboStatusRequests.MotorPower:
                        if (strValue.CompareTo("") != 0)
                            InvokeEvent(OnMotorPowerChange, new object[] { (int)System.Convert.ToSingle(strValue) });
                        break;

                    case (int)TurboStatusRequests.FinalRotSpeed:
                        if (strValue.CompareTo("") != 0)
                            InvokeEvent(OnFinalRotationSpeedChange, new object[] { System.Convert.ToInt32(strValue) });
                        break;

                    case (int)TurboParameters.TMPRUTime:
                        if (strValue.CompareTo("") != 0)
                            InvokeEvent(OnTurboMaximumRunupTimeChange, new object[] { System.Convert.ToInt32(strValue) });
                        break;

                    case (int)TurboParameters.SwitchPnt:
                        if (strValue.CompareTo("") != 0)
                            InvokeEvent(OnTurboRotationSpeedSP_Change, new object[] { System.Convert.ToInt32(strValue) });
                        break;

                    // Integer division by 100: "005000" gives 50, while any value below 100 gives
                    // 0.
                    case (int)TurboParameters.Stbyrotset:
                        if (strValue.CompareTo("") != 0)
                            InvokeEvent(OnTurboStandbyRotationSpeedSet_Change, new object[] { System.Convert.ToInt32(strValue) / 100 });
                        break;

                    case (int)TurboParameters.Vent_frequ:
                        if (strValue.CompareTo("") != 0)
                            InvokeEvent(OnTurboVentFrequency_Change, new object[] { System.Convert.ToInt32(strValue) });
                        break;

                    case (int)TurboParameters.Vent_time:
                        if (strValue.CompareTo("") != 0)
                            InvokeEvent(OnTurboVentTime_Change, new object[] { System.Convert.ToInt32(strValue) });
                        break;

					// Raises the event, then stores the reply as the new three-digit unit address,
					// which every later frame and reply check uses: "000001" becomes "001".
					case (int)TurboParameters.Address:
                        if (strValue.CompareTo("") == 0)
                            break;
						InvokeEvent(OnTurboAddress_Change, new object [] { System.Convert.ToInt32(strValue) });
                        m_sAddress = PadString(System.Convert.ToString(System.Convert.ToInt32(strValue)), 3);
						break;

                    // Any other number, such as ErrorCode, goes to OnTurboParamChanged as raw
                    // text, called on the polling thread when it has a handler.
                    default:
                        if (OnTurboParamChanged != null)
                            OnTurboParamChanged(nParameter.ToString(), strValue);
                        break;
                }
            }
            else if( strAddress.CompareTo("999") == 0 )
            {
                // Only FormatException from parsing is caught here; an empty reply returns before
                // any parse.
                try
                {
                    if (strValue.CompareTo("") == 0)
                        return;

                    switch (nParameter)
                    {
                        case (int)CYMENEXExtendedParam.BaratronPressure:
                            // Pressure arrives in thousandths: "001500" becomes 1.5.
                            float value = System.Convert.ToSingle(strValue) / 1000;
                            InvokeEvent(OnMKSEXT_BaratronPressureChange, new object[] { value });
                            break;

                        case (int)CYMENEXExtendedParam.ChamberTemp:
                            InvokeEvent(OnMKSEXT_ChamberTempChange, new object[] { System.Convert.ToInt32(strValue) });
                            break;

                        case (int)CYMENEXExtendedParam.InletTemp:
                            InvokeEvent(OnMKSEXT_InletTempChange, new object[] { System.Convert.ToInt32(strValue) });
                            break;

                        default:
                            if (OnTurboParamChanged != null)
                                OnTurboParamChanged(nParameter.ToString(), strValue);
                            break;
                    }
                }
                catch (System.FormatException ex)
                {
                    ex.ToString();
                }
            }
        }

        /// <summary>
        /// Raises a typed event on the UI thread; one with no handler is skipped, because Invoke
        /// throws for a null delegate and that would end polling.
        /// </summary>
        private void InvokeEvent(Delegate gEvent, object[] aArgs)
        {
            if (gEvent != null)
            {
                this.Invoke(gEvent, aArgs);
            }
        }

        /// <summary>
        /// True only for the exact text "111111"; "1", "000001" or an empty string give false, and
        /// strData must not be null.
        /// </summary>
        public static bool ConvertToBool(string strData)
        {
            return strData.CompareTo("111111") == 0;
        }

        /// <summary>
        /// Left-pads with zeros to the given length; longer text is returned unchanged, so ("9", 3)
        /// gives "009".
        /// </summary>
        private string PadString(string Value, int length)
        {
            while (Value.Length < length)
            {
                Value = "0" + Value;
            }
            return Value;
        }

        private string GetCommandString(TurboCommands command)
        {
            return PadString(System.Convert.ToString((int)command), 3);
        }

        /// <summary>
        /// The echo check result from SetParameter is dropped, so the caller learns of success only
        /// by polling PumpStat.
        /// </summary>
        public void StartTurbo()
        {
            SetParameter(GetCommandString(TurboCommands.PumpStat), "111111", 6);
        }

        public void StopTurbo()
        {
            SetParameter(GetCommandString(TurboCommands.PumpStat), "000000", 6);
        }

        /// <summary>
        /// On/off commands use six identical digits, matching what ConvertToBool reads back.
        /// </summary>
        public void StandbyOn(bool Value)
        {
            string strValue;
            strValue = Value ? "111111" : "000000";
            SetParameter(GetCommandString(TurboCommands.Standby), strValue, 6);
        }

        public void RunupTimeMonitorOn(bool Value)
        {
            string strValue;
            strValue = Value ? "111111" : "000000";
            SetParameter(GetCommandString(TurboCommands.RUTime_ctr), strValue, 6);
        }

        public void SetVentEnabled(bool Value)
        {
            string strValue;
            strValue = Value ? "111111" : "000000";
            SetParameter(GetCommandString(TurboCommands.VentEnbl), strValue, 6);
        }

        /// <summary>
        /// Unlike the other switches, this writes a three-digit value, "001" or "000", with length
        /// field "03".
        /// </summary>
        public void SetRemoteOperationEnabled(bool Value)
        {
            string strValue;
            strValue = Value ? "1" : "0";
            SetParameter(GetCommandString(TurboCommands.OpmodeRem), strValue, 3);
        }

        /// <summary>
        /// The value is padded to three digits here and to six by SetParameter, so On is sent as
        /// "000002".
        /// </summary>
        public void SetVentMode(TurboVentModes Mode)
        {
            SetParameter(GetCommandString(TurboCommands.VentMode), PadString(System.Convert.ToString((int)Mode), 3), 6);
        }

        public void SetIOConfig1(TurboConfigModes Mode)
        {
            SetParameter(GetCommandString(TurboCommands.ConfIO1), PadString(System.Convert.ToString((int)Mode), 3), 6);
        }

        public void SetIOConfig2(TurboConfigModes Mode)
        {
            SetParameter(GetCommandString(TurboCommands.ConfIO2), PadString(System.Convert.ToString((int)Mode), 3), 6);
        }
       
        /// <summary>
        /// Param_set is written like an on/off command, as "111111" or "000000".
        /// </summary>
        public void SetExtendedParamSet(bool On)
        {
            string strValue;
            strValue = On ? "111111" : "000000";
            SetParameter(PadString(System.Convert.ToString((int)TurboParameters.Param_set), 3), strValue, 6);
        }

        private string GetParameterString(TurboParameters command)
        {
            return PadString(System.Convert.ToString((int)command), 3);
        }

        /// <summary>
        /// Values outside 1–120 throw before anything is sent; 30 is sent as "000030".
        /// </summary>
        public void SetRunupTime(uint Minutes)
        {
            if (Minutes >= 1 && Minutes <= 120)
            {
                SetParameter(GetParameterString(TurboParameters.TMPRUTime), PadString(
                    System.Convert.ToString(Minutes), 6), 6);
            }
            else
            {
                throw new Exception("Max Run up Minutes must be between 1 and 120.");
            }
        }

        /// <summary>
        /// Accepts 50–97, sent as six digits, so 80 becomes "000080".
        /// </summary>
        public void SetRotationSwitchPoint(uint swPoint)
        {
            if (swPoint >= 50 && swPoint <= 97)
            {
                SetParameter(GetParameterString(TurboParameters.SwitchPnt), PadString(
                    System.Convert.ToString(swPoint), 6), 6);
            }
            else
            {
                throw new Exception("Switch Point should be between 50 and 97%.");
            }
        }

        /// <summary>
        /// Sent in hundredths of a percent as six digits, so 80 becomes "008000"; when polled,
        /// ProcessResponse divides the reply by 100.
        /// </summary>
        public void SetStandbyRotationPoint(int swPoint)
        {
            if (swPoint >= 20 && swPoint <= 100)
            {
                SetParameter(GetParameterString(TurboParameters.Stbyrotset),
                    PadString(System.Convert.ToString(swPoint * 100), 6), 6);
            }
            else
            {
                throw new Exception("Standby point should be between 20 and 100%.");
            }
        }

        /// <summary>
        /// Padded to three digits here, then to six by SetParameter, so 60 goes out as "000060".
        /// </summary>
        public void SetVentFrequency(int ventFreq)
        {
            if (ventFreq >= 40 && ventFreq <= 98)
            {
                SetParameter(GetParameterString(TurboParameters.Vent_frequ),
                    PadString(System.Convert.ToString(ventFreq), 3), 6);
            }
            else
            {
                throw new Exception("Vent Frequency should be set between 40 and 98%.");
            }
        }

        /// <summary>
        /// Accepts 6–3600, sent as six digits, so 600 becomes "000600".
        /// </summary>
        public void SetVentTime(int ventTime)
        {
            if (ventTime >= 6 && ventTime <= 3600)
            {
                SetParameter(GetParameterString(TurboParameters.Vent_time),
                    PadString(System.Convert.ToString(ventTime), 6), 6);
            }
            else
            {
                throw new Exception("Vent Time should be between 6 and 3600 Seconds.");
            }
        }

        /// <summary>
        /// Changes the controller's address only; m_sAddress stays as it is until the Address
        /// property is set or a polled Address reply updates it, and until then later frames still
        /// carry the old address.
        /// </summary>
        public void SetUnitAddress(int Address)
        {
            if (Address >= 1 && Address <= 255)
            {
                SetParameter(GetParameterString(TurboParameters.Address),
                    PadString(System.Convert.ToString(Address), 6), 6);
            }
            else
            {
                throw new Exception("Unit Address should be between 1 and 255.");
            }
        }

        #region Component Designer generated code
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // Disconnect stops the polling thread, whose finally block closes the port, so a form
            // closed without calling it does not leave them running.
            if( disposing )
            {
                Disconnect();
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }
        #endregion
    }
}
