/*
 * Example: hosts TMU71 on a form, polls the pump station, rotation speed, motor current and
 * Baratron pressure, shows each value as it arrives, starts the pump and disconnects when the
 * form closes. Usage: mono TaldaFenExample.exe PORT ADDRESS [SECONDS], where SECONDS closes the
 * form by itself after that time.
 */
using System;
using System.Windows.Forms;
using TaldaFen;

namespace TaldaFenExample
{
    public class PumpForm : Form
    {
        private TMU71 m_gPump = new TMU71();
        private ListBox m_gValues = new ListBox();
        private string m_sPort;

        public PumpForm(string strPort, string strAddress)
        {
            m_sPort = strPort;
            Text = "Turbo pump " + strAddress + " on " + strPort;
            m_gValues.Dock = DockStyle.Fill;
            Controls.Add(m_gValues);
            Controls.Add(m_gPump);
            m_gPump.Address = strAddress;
            m_gPump.OnTurboPumpStationChange += delegate(bool isOn) { ShowValue("Pump station", isOn); };
            m_gPump.OnRotationSpeedChange += delegate(float rotationSpeed) { ShowValue("Rotation speed", rotationSpeed); };
            m_gPump.OnMotorCurrentChange += delegate(float motorCurrent) { ShowValue("Motor current", motorCurrent); };
            m_gPump.OnMKSEXT_BaratronPressureChange += delegate(float torrValue) { ShowValue("Baratron pressure", torrValue); };
            m_gPump.RegisterParameterUpdate(TMU71.TurboCommands.PumpStat, 1);
            m_gPump.RegisterParameterUpdate(TMU71.TurboStatusRequests.ActRotSpd, 1);
            m_gPump.RegisterParameterUpdate(TMU71.TurboStatusRequests.MotorCurrent, 1);
            m_gPump.RegisterParameterUpdate(TMU71.CYMENEXExtendedParam.BaratronPressure, 1);
            Shown += delegate { m_gPump.Connect(m_sPort); m_gPump.StartTurbo(); };
            FormClosing += delegate { m_gPump.Disconnect(); };
        }

        private void ShowValue(string strName, object oValue)
        {
            string strLine = strName + ": " + oValue;
            Console.WriteLine(strLine);
            m_gValues.Items.Insert(0, strLine);
        }

        [STAThread]
        public static void Main(string[] args)
        {
            PumpForm form = new PumpForm(args[0], args[1]);
            if (args.Length > 2)
            {
                Timer timer = new Timer();
                timer.Interval = System.Convert.ToInt32(args[2]) * 1000;
                timer.Tick += delegate { form.Close(); };
                timer.Start();
            }
            Application.Run(form);
        }
    }
}
