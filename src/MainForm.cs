/*
 * Builds the window that edits one Settings object in a property grid and runs its serial-port
 * jobs. Connect, Read, Write and Firmware each pass a delegate to RunPortJob, which locks the
 * buttons, starts the progress timer and runs the delegate on the BackgroundWorker.
 * Worker_RunWorkerCompleted then unlocks the buttons and shows either the returned string or the
 * exception message. Defaults, Open and Save act on the same Settings directly on the UI thread.
 * The open port is kept in settings.Port, so each job talks over whichever port Connect opened
 * last.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;

namespace PAControlBoard
{
    class MainForm : Form
    {
        #region const
        // The code does not give the bootloader's speed: 115200 baud is assumed.
        private const int port_baud_rate = 115200;
        // A silent line raises TimeoutException after this many milliseconds instead of hanging.
        private const int port_timeout = 2000;
        /// <summary>
        /// Milliseconds between timer ticks that copy settings.percent into the progress bar while
        /// a job runs.
        /// </summary>
        private const int progress_interval = 100;
        /// <summary>
        /// Shown when ReadEEPROM or WriteEEPROM returns false, and when Firmware is pressed while
        /// settings.Port is null.
        /// </summary>
        private const string no_port_message = "No port is connected";
        #endregion

        #region variables
        /// <summary>
        /// Shared by the grid, all the button handlers and the worker thread; it also holds the
        /// port that Connect opened.
        /// </summary>
        private Settings settings = new Settings();
        private ComboBox port_box = new ComboBox();
        private CheckBox overwrite_check = new CheckBox();
        private CheckBox check_hw_check = new CheckBox();
        private FlowLayoutPanel button_panel = new FlowLayoutPanel();
        private PropertyGrid grid = new PropertyGrid();
        private ProgressBar progress = new ProgressBar();
        private Label status = new Label();
        /// <summary>
        /// RunPortJob disables button_panel before each RunWorkerAsync, so no second job can be
        /// started while one is busy.
        /// </summary>
        private BackgroundWorker worker = new BackgroundWorker();
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread and can set the progress bar while
        /// the worker thread changes settings.percent.
        /// </summary>
        private Timer timer = new Timer();
        #endregion

        #region Constructor
        public MainForm()
        {
            Text = "PA Control Board";
            Size = new Size(760, 700);

            // Port names are read once at startup; a port that appears later can still be typed
            // in, because Connect uses the box's Text.
            port_box.Items.AddRange(SerialPort.GetPortNames());
            overwrite_check.Text = "Reset settings from the firmware file";
            overwrite_check.AutoSize = true;
            check_hw_check.Text = "Check H/W revision";
            check_hw_check.AutoSize = true;
            check_hw_check.Checked = true;

            button_panel.Dock = DockStyle.Top;
            button_panel.AutoSize = true;
            button_panel.Controls.Add(port_box);
            AddButton("Connect", Connect_Click);
            AddButton("Read", Read_Click);
            AddButton("Write", Write_Click);
            AddButton("Defaults", Defaults_Click);
            AddButton("Open...", Open_Click);
            AddButton("Save...", Save_Click);
            AddButton("Firmware...", Firmware_Click);
            button_panel.Controls.Add(overwrite_check);
            button_panel.Controls.Add(check_hw_check);

            // Setters move neighbouring values, so the grid is refreshed after each edit.
            grid.Dock = DockStyle.Fill;
            grid.SelectedObject = settings;
            grid.PropertyValueChanged += delegate { grid.Refresh(); };
            progress.Dock = DockStyle.Bottom;
            status.Dock = DockStyle.Bottom;
            Controls.Add(grid);
            Controls.Add(button_panel);
            Controls.Add(progress);
            Controls.Add(status);

            worker.DoWork += Worker_DoWork;
            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
            timer.Interval = progress_interval;
            timer.Tick += delegate { progress.Value = settings.percent; };
        }

        /// <summary>
        /// Appends to the flow panel after the controls already in it, so the order of the
        /// AddButton calls sets the order of the toolbar.
        /// </summary>
        private void AddButton(string text, EventHandler click)
        {
            Button button = new Button();
            button.Text = text;
            button.AutoSize = true;
            button.Click += click;
            button_panel.Controls.Add(button);
        }
        #endregion

        #region methods
        /// <summary>
        /// The tests call this too. It uses the fixed baud rate and the same read and write
        /// timeouts. Open throws on an unknown or busy name, and inside a job that exception
        /// becomes the message box text.
        /// </summary>
        internal static SerialPort OpenPort(string name)
        {
            SerialPort port = new SerialPort(name, port_baud_rate);
            port.ReadTimeout = port_timeout;
            port.WriteTimeout = port_timeout;
            port.Open();
            return port;
        }

        private void Connect_Click(object sender, EventArgs e)
        {
            string name = port_box.Text.Trim();
            if (name == "")
            {
                MessageBox.Show("Select or type a port name", Text);
                return;
            }
            RunPortJob(delegate
            {
                // The old port is closed and cleared before the new one opens, so if OpenPort
                // throws, Port stays null and is not left pointing at the closed port.
                if (settings.Port != null)
                {
                    settings.Port.Close();
                    settings.Port = null;
                }
                settings.Port = OpenPort(name);
                // The port stays assigned even when no board answers, so Read and Write will still
                // try to use it.
                if (settings.CheckDeviceID())
                    return "PA Control Board found on " + name;
                return "No PA Control Board answered on " + name;
            });
        }

        private void Read_Click(object sender, EventArgs e)
        {
            RunPortJob(delegate
            {
                if (!settings.ReadEEPROM())
                    return no_port_message;
                // True means CorrectValues changed at least one value it read; the grid refresh on
                // completion shows the changed values.
                if (settings.CorrectValues())
                    return "Settings read; out-of-range values were corrected";
                return "Settings read";
            });
        }

        private void Write_Click(object sender, EventArgs e)
        {
            RunPortJob(delegate
            {
                if (!settings.WriteEEPROM())
                    return no_port_message;
                return "Settings written";
            });
        }

        private void Defaults_Click(object sender, EventArgs e)
        {
            // Touches only the in-memory settings, not the port; Write must be used to send the
            // defaults to the board.
            settings.InitEEPROMDefaults();
            grid.Refresh();
            status.Text = "Default settings";
        }

        private void Open_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            if (dialog.ShowDialog() != DialogResult.OK)
                return;
            try
            {
                settings.LoadSettingFromFile(dialog.FileName);
                if (settings.CorrectValues())
                    status.Text = "Settings loaded; out-of-range values were corrected";
                else
                    status.Text = "Settings loaded";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text);
            }
            // Runs even when loading threw, so the grid shows whatever state Settings is left in.
            grid.Refresh();
        }

        private void Save_Click(object sender, EventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            if (dialog.ShowDialog() != DialogResult.OK)
                return;
            try
            {
                settings.SaveSettingToFile(dialog.FileName);
                status.Text = "Settings saved";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text);
            }
        }

        private void Firmware_Click(object sender, EventArgs e)
        {
            // WriteFirmware does not test the port itself.
            if (settings.Port == null)
            {
                status.Text = no_port_message;
                return;
            }
            OpenFileDialog dialog = new OpenFileDialog();
            if (dialog.ShowDialog() != DialogResult.OK)
                return;
            // Both check boxes are read here, on the UI thread, because the job delegate runs on
            // the worker thread and uses the local value instead.
            bool overwrite = overwrite_check.Checked;
            try
            {
                // Loading and checking happen before the job starts; a file that InitFirmware
                // refuses shows its message, and no port traffic follows.
                settings.LoadFirmwareFromFile(dialog.FileName);
                settings.InitFirmware(overwrite, check_hw_check.Checked);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text);
                return;
            }
            RunPortJob(delegate
            {
                if (!settings.WriteFirmware())
                    return "Firmware was not written";
                if (!settings.VerifyFirmware())
                    return "Firmware verification failed";
                // With overwrite, the whole settings image is written. Without it,
                // WriteEEPROMSWVer writes only the software version bytes, which the tests read at
                // EEPROM offsets 2 and 3.
                if (overwrite ? settings.WriteEEPROM() : settings.WriteEEPROMSWVer())
                    return "Firmware written and verified";
                return "Firmware written and verified; the settings were not written";
            });
        }

        private void RunPortJob(Func<string> job)
        {
            button_panel.Enabled = false;
            // Reset so the bar starts from 0 and not from the previous job's final value.
            settings.percent = 0;
            timer.Start();
            worker.RunWorkerAsync(job);
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // An exception thrown by the job is caught by BackgroundWorker and passed to
            // RunWorkerCompleted as e.Error; no result is set in that case.
            e.Result = ((Func<string>)e.Argument)();
        }

        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            timer.Stop();
            // Copied once more because the worker can reach its final percent after the last timer
            // tick.
            progress.Value = settings.percent;
            button_panel.Enabled = true;
            if (e.Error != null)
                MessageBox.Show(e.Error.Message, Text);
            else
                status.Text = (string)e.Result;
            grid.Refresh();
        }
        #endregion
    }
}
