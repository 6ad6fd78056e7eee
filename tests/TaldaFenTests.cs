/*
 * xUnit tests that drive a TMU71 control over a socat line against a PumpStub built from
 * "number=data" strings. PumpBench owns all three pieces: the line, the pump and the control. Its
 * WaitFor pumps the test thread's message queue so that events the control raises through Invoke
 * reach the test's handlers. Each test subscribes handlers and registers parameters before
 * Connect, then checks the events, return values or the stub's stored values. The tests cover
 * address and range validation, polling and its decoding, per-owner registration, BreakPolling,
 * RequestParameter and SetParameter.
 */
using System;
using System.Collections;
using System.Threading;
using System.Windows.Forms;
using Stubs;
using TaldaFen;
using Xunit;

namespace Tests
{
    /// <summary>
    /// TMU71 with its handle created on the test thread, and the pump stand-in at address 001 on
    /// the other end of the line. Tests register what they poll, then call Connect.
    /// </summary>
    public class PumpBench : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the line already exists when
        /// Pump.Start opens its device end.
        /// </summary>
        public SerialLine Line = new SerialLine();
        public PumpStub Pump;
        /// <summary>
        /// Created on the test thread, so its window handle, and the thread Invoke marshals to,
        /// belong to the thread that later calls WaitFor.
        /// </summary>
        public TMU71 Control = new TMU71();

        public PumpBench(params string[] aValues)
        {
            // The address here must match the Control.Address set below; a test that changes
            // Control.Address stops getting answers from this stub.
            Pump = new PumpStub("001", aValues);
            Pump.Start(Line.Device);
            Control.Address = "001";
            // The typed events go through Invoke, which needs the handle.
            Assert.NotEqual(IntPtr.Zero, Control.Handle);
        }

        public void Connect()
        {
            // Opens the host end; the stub has been listening on the device end since the
            // constructor.
            Control.Connect(Line.Host);
        }

        /// <summary>
        /// Pumps the test thread's messages until fnDone is true or nSeconds pass.
        /// </summary>
        public bool WaitFor(Func<bool> fnDone, int nSeconds)
        {
            // Uses the wall clock, so a 10-second wait ends after about 10 seconds of pumping
            // whatever fnDone returns.
            DateTime dtEnd = DateTime.Now.AddSeconds(nSeconds);
            while (!fnDone() && DateTime.Now < dtEnd)
            {
                // Runs queued Invoke calls on this thread; without it, handlers never run and
                // every wait times out.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // Checks once more so a condition met during the last pump still counts as success.
            return fnDone();
        }

        /// <summary>
        /// Stops polling before disposing the control, and stops the pump before killing socat, so
        /// neither side is left reading a closed line.
        /// </summary>
        public void Dispose()
        {
            Control.Disconnect();
            Control.Dispose();
            Pump.Stop();
            Line.Dispose();
        }
    }

    public class TaldaFenTests
    {
        [Fact]
        public void AddressTakesOneTo255AndRefusesText()
        {
            // Needs no line: Address handling is checked without connecting.
            TMU71 control = new TMU71();
            // A short number is zero-padded to three digits, so "7" reads back as "007".
            control.Address = "7";
            Assert.Equal("007", control.Address);
            control.Address = "255";
            // Out-of-range numbers are ignored without an exception: after "0" and "256" the
            // address is still "255". Only non-numeric text throws.
            control.Address = "0";
            control.Address = "256";
            Assert.Equal("255", control.Address);
            Exception ex = Assert.Throws<Exception>(() => control.Address = "abc");
            Assert.Equal("Invalid address entered value must be between 1 and 255.", ex.Message);
        }

        [Fact]
        public void ConnectStartsPollingAndDisconnectStopsItAndClosesTheLine()
        {
            using (PumpBench bench = new PumpBench("309=000820"))
            {
                int nCount = 0;
                bench.Control.OnRotationSpeedChange += delegate(float rotationSpeed) { nCount++; };
                // Owner 1 is an arbitrary tag; it only matters to UnregisterParameter.
                bench.Control.RegisterParameterUpdate(TMU71.TurboStatusRequests.ActRotSpd, 1);
                bench.Connect();
                Assert.True(bench.WaitFor(() => nCount > 0, 10));

                // From here on, no more speed events may arrive and requests must fail.
                bench.Control.Disconnect();
                int nSeen = nCount;
                // With the line closed, a request returns an empty string instead of throwing.
                Assert.Equal("", bench.Control.RequestParameter("309"));
                // Pumps for one second with a condition that never holds, giving any late event a
                // chance to arrive before the count is compared.
                bench.WaitFor(() => false, 1);
                Assert.Equal(nSeen, nCount);
            }
        }

        [Fact]
        public void PollingDecodesEachRegisteredValueIntoItsEvent()
        {
            using (PumpBench bench = new PumpBench("010=111111", "004=111111", "028=001", "030=000002",
                "035=000003", "036=000001", "304=111111", "309=000820", "310=000250", "311=000123",
                "313=004800", "315=000090", "316=000095", "303=000007", "700=000030", "701=000080",
                "717=005000", "720=000060", "721=000600", "797=000001", "900=000025", "901=000030", "902=001500"))
            {
                // Keys are the enum member names used to register each parameter. Values are the
                // decoded results, for example "111111" gives true, "310=000250" gives 250 / 100 =
                // 2.5, "313=004800" gives 48, and "902=001500" gives 1.5.
                Hashtable expected = new Hashtable();
                expected["PumpStat"] = true; expected["Standby"] = false; expected["RUTime_ctr"] = true;
                expected["VentEnbl"] = false; expected["OpmodeRem"] = 1; expected["VentMode"] = 2;
                expected["ConfIO1"] = 3; expected["ConfIO2"] = 1; expected["EDUOverTemp"] = true;
                expected["TurboOverTemp"] = false; expected["ActRotSpd"] = 820f; expected["MotorCurrent"] = 2.5f;
                expected["OperatingHours"] = 123; expected["MotorVoltage"] = 48f; expected["FinalRotSpeed"] = 90;
                // Number 303 has no typed event, so its raw data arrives through
                // OnTurboParamChanged keyed by the number itself.
                expected["MotorPower"] = 95; expected["303"] = "000007"; expected["TMPRUTime"] = 30;
                expected["SwitchPnt"] = 80; expected["Stbyrotset"] = 50; expected["Vent_frequ"] = 60;
                expected["Vent_time"] = 600; expected["Address"] = 1; expected["ChamberTemp"] = 25;
                expected["InletTemp"] = 30; expected["BaratronPressure"] = 1.5f;

                Hashtable seen = new Hashtable();
                TMU71 c = bench.Control;
                c.OnTurboPumpStationChange += delegate(bool v) { seen["PumpStat"] = v; };
                c.OnTurboStandbyChange += delegate(bool v) { seen["Standby"] = v; };
                c.OnTurboRunUpMonitorChange += delegate(bool v) { seen["RUTime_ctr"] = v; };
                c.OnTurboVentingEnabledChange += delegate(bool v) { seen["VentEnbl"] = v; };
                c.OnTurboRemoteOpModeChange += delegate(int v) { seen["OpmodeRem"] = v; };
                c.OnTurboVentModeChange += delegate(int v) { seen["VentMode"] = v; };
                c.OnTurboConfigIO1Change += delegate(int v) { seen["ConfIO1"] = v; };
                c.OnTurboConfigIO2Change += delegate(int v) { seen["ConfIO2"] = v; };
                c.OnTurboEDUOverTempChange += delegate(bool v) { seen["EDUOverTemp"] = v; };
                c.OnTurboOverTemp += delegate(bool v) { seen["TurboOverTemp"] = v; };
                c.OnRotationSpeedChange += delegate(float v) { seen["ActRotSpd"] = v; };
                c.OnMotorCurrentChange += delegate(float v) { seen["MotorCurrent"] = v; };
                c.OnOperationalHoursChange += delegate(int v) { seen["OperatingHours"] = v; };
                c.OnMotorVoltageChange += delegate(float v) { seen["MotorVoltage"] = v; };
                c.OnFinalRotationSpeedChange += delegate(int v) { seen["FinalRotSpeed"] = v; };
                c.OnMotorPowerChange += delegate(int v) { seen["MotorPower"] = v; };
                // Fires with the parameter's number and raw data, so it writes the "303" key.
                c.OnTurboParamChanged += delegate(string n, string v) { seen[n] = v; };
                c.OnTurboMaximumRunupTimeChange += delegate(int v) { seen["TMPRUTime"] = v; };
                c.OnTurboRotationSpeedSP_Change += delegate(int v) { seen["SwitchPnt"] = v; };
                c.OnTurboStandbyRotationSpeedSet_Change += delegate(int v) { seen["Stbyrotset"] = v; };
                c.OnTurboVentFrequency_Change += delegate(int v) { seen["Vent_frequ"] = v; };
                c.OnTurboVentTime_Change += delegate(int v) { seen["Vent_time"] = v; };
                c.OnTurboAddress_Change += delegate(int v) { seen["Address"] = v; };
                c.OnMKSEXT_ChamberTempChange += delegate(int v) { seen["ChamberTemp"] = v; };
                c.OnMKSEXT_InletTempChange += delegate(int v) { seen["InletTemp"] = v; };
                c.OnMKSEXT_BaratronPressureChange += delegate(float v) { seen["BaratronPressure"] = v; };
                foreach (string strName in expected.Keys)
                {
                    // Enum.IsDefined matches only member names, so "303" falls through to the last
                    // branch, where Enum.Parse reads the numeric string as the TurboStatusRequests
                    // value 303.
                    if (Enum.IsDefined(typeof(TMU71.TurboCommands), strName))
                        c.RegisterParameterUpdate((TMU71.TurboCommands)Enum.Parse(typeof(TMU71.TurboCommands), strName), 1);
                    else if (Enum.IsDefined(typeof(TMU71.TurboParameters), strName))
                        c.RegisterParameterUpdate((TMU71.TurboParameters)Enum.Parse(typeof(TMU71.TurboParameters), strName), 1);
                    else if (Enum.IsDefined(typeof(TMU71.CYMENEXExtendedParam), strName))
                        c.RegisterParameterUpdate((TMU71.CYMENEXExtendedParam)Enum.Parse(typeof(TMU71.CYMENEXExtendedParam), strName), 1);
                    else
                        c.RegisterParameterUpdate((TMU71.TurboStatusRequests)Enum.Parse(typeof(TMU71.TurboStatusRequests), strName), 1);
                }
                bench.Connect();

                // Finishes once every key has been written at least once, which can take a full
                // pass over 26 entries; hence 30 seconds.
                Assert.True(bench.WaitFor(() => seen.Count == expected.Count, 30));
                foreach (string strName in expected.Keys)
                {
                    Assert.Equal(expected[strName], seen[strName]);
                }
                // Polling the unit address reports 1 through its event, but the control's own
                // Address stays as set.
                Assert.Equal("001", c.Address);
            }
        }

        [Fact]
        public void PollingGoesOnPastEmptyRepliesAndEventsWithNoHandler()
        {
            // 010 and 030 answer with no data; 303 and 310 have no handler.
            using (PumpBench bench = new PumpBench("010=", "030=", "303=000007", "309=000820", "310=000250"))
            {
                // Registers PumpStat and VentMode first; their replies carry no data, so a second
                // speed reading shows the pass moved past them.
                int nSpeed = 0;
                ArrayList raised = new ArrayList();
                TMU71 c = bench.Control;
                c.OnRotationSpeedChange += delegate(float v) { nSpeed++; };
                c.OnTurboPumpStationChange += delegate(bool v) { raised.Add("PumpStat"); };
                c.OnTurboVentModeChange += delegate(int v) { raised.Add("VentMode"); };
                c.RegisterParameterUpdate(TMU71.TurboCommands.PumpStat, 1);
                c.RegisterParameterUpdate(TMU71.TurboCommands.VentMode, 1);
                c.RegisterParameterUpdate(TMU71.TurboStatusRequests.ErrorCode, 1);
                c.RegisterParameterUpdate(TMU71.TurboStatusRequests.MotorCurrent, 1);
                c.RegisterParameterUpdate(TMU71.TurboStatusRequests.ActRotSpd, 1);
                bench.Connect();

                // Two speed readings mean a whole pass completed after the first, through the
                // empty replies and the handler-less 303 and 310.
                Assert.True(bench.WaitFor(() => nSpeed >= 2, 15));
                Assert.Empty(raised);
            }
        }

        [Fact]
        public void UnregisterParameterDropsOnlyThatOwnersEntries()
        {
            using (PumpBench bench = new PumpBench("309=000820", "310=000250"))
            {
                int nSpeed = 0;
                int nCurrent = 0;
                bench.Control.OnMotorCurrentChange += delegate(float motorCurrent) { nCurrent++; };
                bench.Control.RegisterParameterUpdate(TMU71.TurboStatusRequests.ActRotSpd, 1);
                // MotorCurrent is registered under owner 2 so it can be removed alone while
                // ActRotSpd under owner 1 keeps polling.
                bench.Control.RegisterParameterUpdate(TMU71.TurboStatusRequests.MotorCurrent, 2);
                bench.Connect();
                Assert.True(bench.WaitFor(() => nCurrent > 0, 10));

                bench.Control.UnregisterParameter(2);
                // By the second speed reading, every pass started after the unregister.
                bench.Control.OnRotationSpeedChange += delegate(float rotationSpeed) { if (++nSpeed == 2) nCurrent = 0; };
                // Four readings give at least two more full passes after the reset, and none may
                // raise a motor-current event.
                Assert.True(bench.WaitFor(() => nSpeed >= 4, 10));
                Assert.Equal(0, nCurrent);
            }
        }

        [Fact]
        public void RegisteringANumberAgainAfterAnUnregisterKeepsOneEntry()
        {
            // Needs no line: only the registration list is exercised.
            TMU71 control = new TMU71();
            control.RegisterParameterUpdate(TMU71.TurboStatusRequests.ActRotSpd, 1);
            control.RegisterParameterUpdate(TMU71.TurboCommands.PumpStat, 2);
            control.UnregisterParameter(2);
            control.RegisterParameterUpdate(TMU71.TurboStatusRequests.ActRotSpd, 3);
            // The check is indirect: a second unregister of owner 2, after ActRotSpd was
            // registered again under owner 3, must not throw.
            Assert.Null(Record.Exception(() => control.UnregisterParameter(2)));
        }

        [Fact]
        public void BreakPollingEndsThePassAndTheNextStartsFromTheFirstEntry()
        {
            using (PumpBench bench = new PumpBench("309=000820", "310=000250"))
            {
                ArrayList order = new ArrayList();
                // Whichever of 309 and 310 is polled first breaks the pass on the first event
                // only. The handlers check order.Count, so later events don't break again.
                bench.Control.OnRotationSpeedChange += delegate(float v) { order.Add("309"); if (order.Count == 1) bench.Control.BreakPolling(); };
                bench.Control.OnMotorCurrentChange += delegate(float v) { order.Add("310"); if (order.Count == 1) bench.Control.BreakPolling(); };
                bench.Control.RegisterParameterUpdate(TMU71.TurboStatusRequests.ActRotSpd, 1);
                bench.Control.RegisterParameterUpdate(TMU71.TurboStatusRequests.MotorCurrent, 1);
                bench.Connect();

                // Expected sequence, for example 309, 309, 310. The repeat shows the broken pass
                // restarted from the first entry, and the change shows the following pass went on
                // normally.
                Assert.True(bench.WaitFor(() => order.Count >= 3, 10));
                Assert.Equal(order[0], order[1]);
                Assert.NotEqual(order[1], order[2]);
            }
        }

        [Fact]
        public void RequestParameterReturnsTheDataFieldOrNothing()
        {
            using (PumpBench bench = new PumpBench("309=000820", "902=001500"))
            {
                bench.Connect();
                Assert.Equal("000820", bench.Control.RequestParameter("309"));
                Assert.Equal("001500", bench.Control.RequestParameter("902", "999"));
                // A two-digit number still gets a reply; 010 was not given to the stub and reads
                // as "000000".
                Assert.Equal("000000", bench.Control.RequestParameter("10"));
                // With "002" as the second argument the call returns empty, as a closed line does
                // in the connect test.
                Assert.Equal("", bench.Control.RequestParameter("309", "002"));
            }
        }

        [Fact]
        public void SetParameterIsTrueOnlyWhenTheControllerEchoesTheFrame()
        {
            using (PumpBench bench = new PumpBench())
            {
                bench.Connect();
                // Data is sent zero-padded to the given width, so "30" with width 6 is stored as
                // "000030".
                Assert.True(bench.Control.SetParameter("700", "30", 6));
                Assert.Equal("000030", bench.Pump.m_gValues["700"]);
                bench.Control.Address = "002";
                // Once the control's address no longer matches the stub's 001, nothing echoes the
                // frame, so the call is false and the stored value is unchanged.
                Assert.False(bench.Control.SetParameter("700", "45", 6));
                Assert.Equal("000030", bench.Pump.m_gValues["700"]);
            }
        }

        [Fact]
        public void SwitchesAndModesReachTheControllerAndPollingReportsThem()
        {
            using (PumpBench bench = new PumpBench())
            {
                bool bPumping = false;
                TMU71 c = bench.Control;
                c.OnTurboPumpStationChange += delegate(bool isOn) { bPumping = isOn; };
                c.RegisterParameterUpdate(TMU71.TurboCommands.PumpStat, 1);
                bench.Connect();
                // Polling PumpStat is how the test learns the switch reached the controller: the
                // handler flips bPumping from the polled value.
                c.StartTurbo();
                Assert.True(bench.WaitFor(() => bPumping, 10));
                c.StopTurbo();
                Assert.True(bench.WaitFor(() => !bPumping, 10));

                // These calls aren't awaited; they return after sending, so the stub's table can
                // be read directly afterward.
                c.StandbyOn(true);
                c.RunupTimeMonitorOn(true);
                c.SetVentEnabled(true);
                c.SetRemoteOperationEnabled(true);
                c.SetExtendedParamSet(true);
                c.SetVentMode(TMU71.TurboVentModes.On);
                c.SetIOConfig1(TMU71.TurboConfigModes.Heating);
                c.SetIOConfig2(TMU71.TurboConfigModes.BackingPump);
                Hashtable values = bench.Pump.m_gValues;
                // Mapping checked here: switches on are "111111" and StopTurbo left 010 at
                // "000000". Remote operation is three digits ("001"). VentMode On is 2, IO config
                // Heating is 2 and BackingPump is 3.
                Assert.Equal(new object[] { "000000", "111111", "111111", "111111", "001", "111111", "000002", "000002", "000003" },
                    new object[] { values["010"], values["002"], values["004"], values["012"], values["028"], values["794"], values["030"], values["035"], values["036"] });
            }
        }

        [Fact]
        public void RangedSettingsSendValuesInRange()
        {
            using (PumpBench bench = new PumpBench())
            {
                TMU71 c = bench.Control;
                bench.Connect();
                c.SetRunupTime(30);
                c.SetRotationSwitchPoint(80);
                c.SetStandbyRotationPoint(80);
                c.SetVentFrequency(60);
                c.SetVentTime(600);
                c.SetUnitAddress(5);
                // Every value is sent as entered except the standby point, which is stored times
                // 100, so 80 becomes "008000".
                Hashtable values = bench.Pump.m_gValues;
                Assert.Equal(new object[] { "000030", "000080", "008000", "000060", "000600", "000005" },
                    new object[] { values["700"], values["701"], values["717"], values["720"], values["721"], values["797"] });

                // The control keeps its own address until it is told the new one.
                Assert.Equal("", c.RequestParameter("797"));
                // After the unit moved to 005, the control only gets replies again once its own
                // address matches.
                c.Address = "005";
                Assert.Equal("000005", c.RequestParameter("797"));
            }
        }

        [Fact]
        public void RangedSettingsRefuseValuesOutOfRangeAndSendNothing()
        {
            using (PumpBench bench = new PumpBench())
            {
                TMU71 c = bench.Control;
                bench.Connect();
                // Each value lies just outside its range: 121, 49, 101, 39, 3601 and 0. Each
                // throws a plain Exception whose message names the range.
                Assert.Equal("Max Run up Minutes must be between 1 and 120.", Assert.Throws<Exception>(() => c.SetRunupTime(121)).Message);
                Assert.Equal("Switch Point should be between 50 and 97%.", Assert.Throws<Exception>(() => c.SetRotationSwitchPoint(49)).Message);
                Assert.Equal("Standby point should be between 20 and 100%.", Assert.Throws<Exception>(() => c.SetStandbyRotationPoint(101)).Message);
                Assert.Equal("Vent Frequency should be set between 40 and 98%.", Assert.Throws<Exception>(() => c.SetVentFrequency(39)).Message);
                Assert.Equal("Vent Time should be between 6 and 3600 Seconds.", Assert.Throws<Exception>(() => c.SetVentTime(3601)).Message);
                Assert.Equal("Unit Address should be between 1 and 255.", Assert.Throws<Exception>(() => c.SetUnitAddress(0)).Message);
                // The range check comes before any sending, so the stub's table, empty at the
                // start, stays empty.
                Assert.Empty(bench.Pump.m_gValues);
            }
        }
    }
}
