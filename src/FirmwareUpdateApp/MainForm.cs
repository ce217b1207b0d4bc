/*
 * Builds the update window and drives one CUsbEvents by polling. A 5 ms timer calls usbProcess,
 * then copies msgInfo into the label and barStep into the progress bar, each only when its flag is
 * set. A one-second timer calls OnTimerEvent. The buttons forward to it: OK calls startAutoUpdate,
 * or closes once finishFlag is set; Retry calls reStartFirmwareUpdate; Abort closes. Every window
 * message goes to ParseMessages after the handle has been registered.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FirmwareUpdateApp
{
    // The main window: shows CUsbEvents' messages and progress, and drives it with its timers
    class MainForm : Form
    {
        private CUsbEvents usbEvents = new CUsbEvents();
        private Label messageLabel = new Label();
        private ProgressBar progressBar = new ProgressBar();
        private Timer usbTimer = new Timer();
        private Timer secondTimer = new Timer();

        public MainForm()
        {
            Text = "Firmware Update";
            ClientSize = new Size(520, 420);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            messageLabel.SetBounds(12, 12, 496, 320);
            progressBar.SetBounds(12, 340, 496, 22);
            Controls.Add(messageLabel);
            Controls.Add(progressBar);
            addButton("OK", 12, onOk);
            addButton("Retry", 112, delegate { usbEvents.reStartFirmwareUpdate(); });
            addButton("Abort", 212, delegate { Close(); });

            // Windows Forms timers tick on the UI thread, so usbProcess and the control updates
            // below run there without Invoke.
            usbTimer.Interval = 5;
            usbTimer.Tick += onUsbTimer;
            secondTimer.Interval = 1000;
            secondTimer.Tick += delegate { usbEvents.OnTimerEvent(); };
            usbTimer.Start();
            secondTimer.Start();
        }

        private void addButton(string text, int left, EventHandler onClick)
        {
            Button button = new Button();
            button.Text = text;
            button.SetBounds(left, 376, 90, 30);
            button.Click += onClick;
            Controls.Add(button);
        }

        private void onOk(object sender, EventArgs e)
        {
            if (usbEvents.finishFlag)
            {
                Close();
            }
            else
            {
                usbEvents.startAutoUpdate();
            }
        }

        private void onUsbTimer(object sender, EventArgs e)
        {
            usbEvents.usbProcess();
            if (usbEvents.msgUpdateFlag)
            {
                // The flag is cleared before the copy, so the label is rewritten only after
                // CUsbEvents sets it again.
                usbEvents.msgUpdateFlag = false;
                messageLabel.Text = usbEvents.msgInfo;
            }
            if (usbEvents.barUpdateFlag)
            {
                usbEvents.barUpdateFlag = false;
                // ProgressBar.Value throws outside Minimum..Maximum (0 and 100 here), so barStep
                // is clamped: 120 gives 100 and -5 gives 0.
                progressBar.Value = Math.Max(0, Math.Min(100, usbEvents.barStep));
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Handle exists only once the window is created, so registration happens here and not
            // in the constructor.
            usbEvents.RegisterHandle(Handle);
        }

        protected override void WndProc(ref Message m)
        {
            // ParseMessages sees each message first, and base processing still runs for all of
            // them.
            usbEvents.ParseMessages(ref m);
            base.WndProc(ref m);
        }
    }
}
