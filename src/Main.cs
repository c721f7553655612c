/*
 * Runs a tray-resident form that finds network players through sbFinder and wraps each one in an
 * sbMonitor. It turns the monitors' responses into balloon popups and Last.fm start, pause, resume
 * and stop calls. Start must be called after construction: it creates the window handle that lets
 * callbacks from monitor threads be marshalled onto the UI thread with Invoke. The tray menu is
 * rebuilt from the shared sbMonitor.mSoundBridgeList under its lock. A default player name saved
 * in settings filters which responses and playback commands count. Defining TRACE keeps this
 * file's Trace calls compiled in.
 */
#define TRACE

using System;
using System.IO;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Net.Sockets;
using Intel.UPNP;
using System.Threading;

namespace sbPopper
{
    /// <summary>
    /// Closing it while shown only hides it; the application keeps running in the tray until Exit
    /// is chosen from the menu.
    /// </summary>
    public class Main : System.Windows.Forms.Form
    {
        private System.Windows.Forms.NotifyIcon appNotifyIcon;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.CheckBox cbPopup;
        private System.Windows.Forms.Button btnApply;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.CheckBox cbUpdates;
        private System.Windows.Forms.LinkLabel llLastFm;
        private System.Windows.Forms.PictureBox pictureBox1;
        private LinkLabel llCheckUpdate;
        private GroupBox groupBox2;
        private GroupBox groupBox3;
        private PictureBox pictureBox3;
        private PictureBox pictureBox2;
        private CheckBox cbStartup;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem openToolStripMenuItem1;
        private Label label1;

        /// <summary>
        /// Reports found players to OnFoundSoundBridge once Start subscribes and starts it; Refresh
        /// resets it and Exit terminates it.
        /// </summary>
        sbFinder mFinder = new sbFinder();
        LastFMClient mLastFMClient = new LastFMClient();
        /// <summary>
        /// Last song seen per monitor, which UpdateCurrentSong uses to detect changes; it is only
        /// touched on the UI thread, because sb_OnResponse marshals there first.
        /// </summary>
        Dictionary<sbMonitor, NameValueCollection> nowPlaying = new Dictionary<sbMonitor,NameValueCollection>();
        sbPopper.Properties.Settings settings = new sbPopper.Properties.Settings();
        /// <summary>
        /// Player name chosen from the tray menu; empty means every player counts as selected.
        /// </summary>
        string defaultPlayerFriendlyName = string.Empty;
        /// <summary>
        /// Set by Exit before teardown, so callbacks that still arrive from other threads return
        /// without touching the closing form.
        /// </summary>
        bool mShutdown = false;

        #region Windows Form Designer generated code
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }
        #endregion

        /// <summary>
        /// Builds the controls and wires the tray icon: a double-click and the Open item both show
        /// the form, and the menu's Opening event rebuilds its items. cbUpdates is created hidden
        /// and disabled.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
            this.appNotifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.openToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.cbPopup = new System.Windows.Forms.CheckBox();
            this.btnApply = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.label1 = new System.Windows.Forms.Label();
            this.cbStartup = new System.Windows.Forms.CheckBox();
            this.llCheckUpdate = new System.Windows.Forms.LinkLabel();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.llLastFm = new System.Windows.Forms.LinkLabel();
            this.cbUpdates = new System.Windows.Forms.CheckBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.pictureBox3 = new System.Windows.Forms.PictureBox();
            this.contextMenuStrip1.SuspendLayout();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.groupBox2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.groupBox3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).BeginInit();
            this.SuspendLayout();
            // 
            // appNotifyIcon
            // 
            this.appNotifyIcon.ContextMenuStrip = this.contextMenuStrip1;
            this.appNotifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("appNotifyIcon.Icon")));
            this.appNotifyIcon.Text = "sbPopper";
            this.appNotifyIcon.Visible = true;
            this.appNotifyIcon.DoubleClick += new System.EventHandler(this.notifyIcon1_DoubleClick);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openToolStripMenuItem1});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(115, 26);
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
            // 
            // openToolStripMenuItem1
            // 
            this.openToolStripMenuItem1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.openToolStripMenuItem1.Name = "openToolStripMenuItem1";
            this.openToolStripMenuItem1.Size = new System.Drawing.Size(114, 22);
            this.openToolStripMenuItem1.Text = "&Open";
            this.openToolStripMenuItem1.Click += new System.EventHandler(this.openToolStripMenuItem_Click);
            // 
            // cbPopup
            // 
            this.cbPopup.AutoSize = true;
            this.cbPopup.Location = new System.Drawing.Point(32, 192);
            this.cbPopup.Name = "cbPopup";
            this.cbPopup.Size = new System.Drawing.Size(192, 17);
            this.cbPopup.TabIndex = 1;
            this.cbPopup.Text = "Display &popup when songs change";
            this.cbPopup.UseVisualStyleBackColor = true;
            // 
            // btnApply
            // 
            this.btnApply.Location = new System.Drawing.Point(60, 238);
            this.btnApply.Name = "btnApply";
            this.btnApply.Size = new System.Drawing.Size(75, 23);
            this.btnApply.TabIndex = 3;
            this.btnApply.Text = "&OK";
            this.btnApply.UseVisualStyleBackColor = true;
            this.btnApply.Click += new System.EventHandler(this.btnApply_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(157, 238);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.cbStartup);
            this.groupBox1.Controls.Add(this.llCheckUpdate);
            this.groupBox1.Controls.Add(this.pictureBox1);
            this.groupBox1.Controls.Add(this.llLastFm);
            this.groupBox1.Controls.Add(this.cbUpdates);
            this.groupBox1.Controls.Add(this.groupBox2);
            this.groupBox1.Controls.Add(this.groupBox3);
            this.groupBox1.Location = new System.Drawing.Point(4, 0);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(282, 232);
            this.groupBox1.TabIndex = 5;
            this.groupBox1.TabStop = false;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 16);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(127, 13);
            this.label1.TabIndex = 8;
            this.label1.Text = "www.cydera.example";
            // 
            // cbStartup
            // 
            this.cbStartup.AutoSize = true;
            this.cbStartup.Location = new System.Drawing.Point(28, 155);
            this.cbStartup.Name = "cbStartup";
            this.cbStartup.Size = new System.Drawing.Size(169, 17);
            this.cbStartup.TabIndex = 7;
            this.cbStartup.Text = "Automatically &run when I log in";
            this.cbStartup.UseVisualStyleBackColor = true;
            // 
            // llCheckUpdate
            // 
            this.llCheckUpdate.AutoSize = true;
            this.llCheckUpdate.Location = new System.Drawing.Point(82, 52);
            this.llCheckUpdate.Name = "llCheckUpdate";
            this.llCheckUpdate.Size = new System.Drawing.Size(127, 13);
            this.llCheckUpdate.TabIndex = 4;
            this.llCheckUpdate.TabStop = true;
            this.llCheckUpdate.Text = "Check for new sbPopper!";
            this.llCheckUpdate.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.llCheckUpdate_LinkClicked);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(26, 100);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(32, 32);
            this.pictureBox1.TabIndex = 2;
            this.pictureBox1.TabStop = false;
            // 
            // llLastFm
            // 
            this.llLastFm.AutoSize = true;
            this.llLastFm.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.llLastFm.Location = new System.Drawing.Point(82, 108);
            this.llLastFm.Name = "llLastFm";
            this.llLastFm.Size = new System.Drawing.Size(123, 13);
            this.llLastFm.TabIndex = 1;
            this.llLastFm.TabStop = true;
            this.llLastFm.Text = "Get Last.fm for Windows";
            this.llLastFm.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.llLastFm_LinkClicked);
            // 
            // cbUpdates
            // 
            this.cbUpdates.AutoSize = true;
            this.cbUpdates.Enabled = false;
            this.cbUpdates.Location = new System.Drawing.Point(28, 174);
            this.cbUpdates.Name = "cbUpdates";
            this.cbUpdates.Size = new System.Drawing.Size(177, 17);
            this.cbUpdates.TabIndex = 0;
            this.cbUpdates.Text = "Automatically &check for updates";
            this.cbUpdates.UseVisualStyleBackColor = true;
            this.cbUpdates.Visible = false;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.pictureBox2);
            this.groupBox2.Location = new System.Drawing.Point(8, 32);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(252, 50);
            this.groupBox2.TabIndex = 5;
            this.groupBox2.TabStop = false;
            // 
            // pictureBox2
            // 
            this.pictureBox2.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox2.Image")));
            this.pictureBox2.InitialImage = null;
            this.pictureBox2.Location = new System.Drawing.Point(18, 12);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(32, 32);
            this.pictureBox2.TabIndex = 0;
            this.pictureBox2.TabStop = false;
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.pictureBox3);
            this.groupBox3.Location = new System.Drawing.Point(8, 87);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(252, 50);
            this.groupBox3.TabIndex = 6;
            this.groupBox3.TabStop = false;
            // 
            // pictureBox3
            // 
            this.pictureBox3.Location = new System.Drawing.Point(21, 12);
            this.pictureBox3.Name = "pictureBox3";
            this.pictureBox3.Size = new System.Drawing.Size(27, 27);
            this.pictureBox3.TabIndex = 3;
            this.pictureBox3.TabStop = false;
            // 
            // Main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 266);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnApply);
            this.Controls.Add(this.cbPopup);
            this.Controls.Add(this.groupBox1);
            this.HelpButton = true;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Main";
            this.ShowInTaskbar = false;
            this.Text = "sbPopper";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Main_FormClosing);
            this.contextMenuStrip1.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.groupBox2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            this.groupBox3.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        public Main()
        {
            InitializeComponent();
            // Each time the form is shown, the checkboxes are reloaded from settings, so edits
            // dropped with Cancel do not come back.
            this.VisibleChanged += new EventHandler(Main_VisibleChanged);

            // Turn on logging if it's enabled
            sbLogger.Enable(settings.EnableLogging);
            sbStartup.Enable(settings.EnableStartup);
            defaultPlayerFriendlyName = settings.DefaultPlayerFriendlyName;
        }

        void Main_VisibleChanged(object sender, EventArgs e)
        {
            if (Visible)
            {
                cbPopup.Checked = settings.EnablePopup;
                cbStartup.Checked = settings.EnableStartup;
                cbUpdates.Checked = settings.EnableUpdates;
            }
        }

        /// <summary>
        /// Rebuilds the whole menu on every opening: Open, a separator, one item per player name, a
        /// separator, Skip, Play, Pause, Stop, a separator, Refresh and Exit. Only item 0, the
        /// designer's Open item, survives the clear.
        /// </summary>
        private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {
            // Keys are the player names, so the menu lists them alphabetically, each name once.
            SortedList<string, string> friendlyNames = new SortedList<string, string>();

            // Build a list of soundbridges
            Monitor.Enter(sbMonitor.mSoundBridgeList);
            // Other threads share this list; holding its lock while enumerating keeps it from
            // changing mid-loop, and finally releases the lock even if tracing throws.
            try
            {
                foreach (KeyValuePair<string, sbMonitor> kvp in sbMonitor.mSoundBridgeList)
                {
                    // Only the friendly name is used, so two players sharing a name get one item,
                    // and selecting that item later selects both.
                    friendlyNames[kvp.Value.mFriendlyName] = null;
                    Trace.TraceInformation("contextMenuStrip1_Opening {0}", kvp.Value.mFriendlyName);
                }
            }
            finally
            {
                Monitor.Exit(sbMonitor.mSoundBridgeList);
            }

            if (!string.IsNullOrEmpty(defaultPlayerFriendlyName))
            {
                friendlyNames.IndexOfKey(defaultPlayerFriendlyName);
                Trace.TraceInformation("contextMenuStrip1_Opening default {0}", defaultPlayerFriendlyName);
            }

            // Clear the menu
            {
                ToolStripItem openMenuItem = contextMenuStrip1.Items[0];
                contextMenuStrip1.Items.Clear();
                contextMenuStrip1.Items.Add(openMenuItem);

                // Add the soundbridge found separator
                contextMenuStrip1.Items.Add(new ToolStripSeparator());

                // Add soundbridges
                foreach (KeyValuePair<string, string> kvp in friendlyNames)
                {
                    ToolStripMenuItem item = new ToolStripMenuItem(kvp.Key, null, new System.EventHandler(this.selectToolStripMenuItem_Click));
                    // Checks the saved default; when it is empty, no item is checked and every
                    // player is in use.
                    if (defaultPlayerFriendlyName == kvp.Key)
                    {
                        item.Checked = true;
                    }
                    contextMenuStrip1.Items.Add(item);
                }
                //  Add the right click menu
                contextMenuStrip1.Items.Add(new ToolStripSeparator());
                contextMenuStrip1.Items.Add("S&kip", sbPopper.Properties.Resources.skip, skipToolStripMenuItem_Click);
                contextMenuStrip1.Items.Add("P&lay", sbPopper.Properties.Resources.play, playToolStripMenuItem_Click);
                contextMenuStrip1.Items.Add("P&ause", sbPopper.Properties.Resources.pause, pauseToolStripMenuItem_Click);
                contextMenuStrip1.Items.Add("S&top", sbPopper.Properties.Resources.stop, stopToolStripMenuItem_Click);
                contextMenuStrip1.Items.Add(new ToolStripSeparator());
                contextMenuStrip1.Items.Add("R&efresh", null, resetToolStripMenuItem_Click);
                contextMenuStrip1.Items.Add("E&xit", null, exitToolStripMenuItem_Click);
            }
        }

        /// <summary>
        /// Makes the clicked item's text the filter for responses and commands, and persists it so
        /// it survives a restart. The checkmark appears on the next opening. Nothing here clears
        /// the choice.
        /// </summary>
        private void selectToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem item = (ToolStripMenuItem)sender;

            // Cache the defaultPlayerFriendlyName so the menu shows the selection
            defaultPlayerFriendlyName = item.Text;

            // Save the friendly name into the defaults
            settings.DefaultPlayerFriendlyName = item.Text;
            settings.Save();
        }

        private void openToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Visible = true;
            Activate();
        }

        private void resetToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            mFinder.Reset();
        }

        /// <summary>
        /// Order matters: mShutdown is set first so late callbacks bail out, and the icon leaves
        /// the tray. Close is then called, which Main_FormClosing only lets through if the form is
        /// already hidden. Finder, monitors and Last.fm client are terminated before the message
        /// loop ends.
        /// </summary>
        private void exitToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            mShutdown = true;
            appNotifyIcon.Visible = false;
            Close();
            mFinder.Term();
            sbMonitor.Term();
            mLastFMClient.Term();
            Application.Exit();
        }

        private void notifyIcon1_DoubleClick(object sender, EventArgs e)
        {
            Visible = true;
            Activate();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Visible = false;
        }

        /// <summary>
        /// Saves the popup and startup choices and applies the startup setting at once; cbUpdates
        /// is not saved.
        /// </summary>
        private void btnApply_Click(object sender, EventArgs e)
        {
            settings.EnablePopup = cbPopup.Checked;
            settings.EnableStartup = cbStartup.Checked;
            settings.Save();

            sbStartup.Enable(settings.EnableStartup);

            Visible = false;
        }

        /// <summary>
        /// While the form is shown, a close request such as the title-bar button is cancelled and
        /// the form only hides; once it is hidden, closing proceeds.
        /// </summary>
        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Ignore close if the form is visible
            if (Visible)
            {
                e.Cancel = true;
                Visible = false;
            }
        }

        /// <summary>
        /// With no default chosen, every name passes. Otherwise only an exact, case-sensitive match
        /// passes, so a null name never matches a set default.
        /// </summary>
        bool IsSelectedPlayer(string strFriendlyName)
        {
            // Ignore empty player
            if (string.IsNullOrEmpty(defaultPlayerFriendlyName))
            {
                return true;
            }

            // Ignore sms that aren't the defaultPlayerFriendlyName
            return defaultPlayerFriendlyName.Equals(strFriendlyName);
        }

        /// <summary>
        /// Joins the non-empty values of the keys in order, one per line, with no leading or
        /// trailing break. Example: title "Song", empty album and artist "Band" give
        /// "Song\r\nBand"; all empty gives an empty string.
        /// </summary>
        private string Join(string[] keys, NameValueCollection song)
        {
            string strDisplay = string.Empty;

            foreach (string key in keys)
            {
                if (!string.IsNullOrEmpty(song[key]))
                {
                    if (!string.IsNullOrEmpty(strDisplay))
                    {
                        strDisplay += "\r\n";
                    }
                    strDisplay += song[key];
                }
            }
            return strDisplay;
        }

        /// <summary>
        /// Returns true, and stores a copy of the new values, when the monitor has no stored song
        /// yet or when its title, album or artist differ. Example: stored title "A" and new title
        /// "B" replace the entry. Identical values return false and keep the old copy. Other keys,
        /// such as track length, never count as a change.
        /// </summary>
        private bool UpdateCurrentSong(sbMonitor sb, NameValueCollection results)
        {
            // Check if the results are different
            if (nowPlaying.ContainsKey(sb))
            {
                bool changed = false;
                NameValueCollection prevResults = nowPlaying[sb];
                changed |= prevResults["title"] != results["title"];
                changed |= prevResults["album"] != results["album"];
                changed |= prevResults["artist"] != results["artist"];
                if (!changed)
                {
                    return false;
                }
            }

            // Copy the new results
            nowPlaying[sb] = new NameValueCollection(results);
            return true;
        }

        /// <summary>
        /// An empty text resets the tooltip to the app name. Otherwise, only when popups are
        /// enabled, the tooltip gets at most the first 63 characters and the balloon the full text
        /// for 10 seconds, so a 100-character text shows 63 in the tooltip. With popups off, the
        /// tooltip keeps its old text.
        /// </summary>
        private void UpdatePopup(string strDisplay)
        {
            if (string.IsNullOrEmpty(strDisplay))
            {
                appNotifyIcon.Text = "sbPopper";
                return;
            }

            if (settings.EnablePopup)
            {
                appNotifyIcon.Text = strDisplay.Substring(0, Math.Min(strDisplay.Length, 63));
                appNotifyIcon.BalloonTipText = strDisplay;
                appNotifyIcon.ShowBalloonTip(10000);
            }
        }

        /// <summary>
        /// The shutdown check runs before Invoke so a closing form is not called into. Invoke is
        /// synchronous, so the monitor's thread waits while this handler reruns on the UI thread.
        /// </summary>
        void sb_OnResponse(object sender, sbMonitor sb, string command, System.Collections.Specialized.NameValueCollection results)
        {
            // Ignore dead threads
            if (mShutdown)
            {
                return;
            }

            // Require send to run on this thread
            if (InvokeRequired)
            {
                Invoke(new sbMonitor.OnResponseDelegate(sb_OnResponse), sender, sb, command, results);
                return;
            }

            // Ignore sms that aren't the defaultPlayerFriendlyName
            if (!IsSelectedPlayer(sb.mFriendlyName))
            {
                return;
            }

            // Refresh current song command
            if (command == "GetCurrentSongInfo" && UpdateCurrentSong(sb, results))
            {
                NameValueCollection currentinfo = nowPlaying[sb];

                // Build the display text from the current results
                string strDisplay = Join(new string[] { "title", "album", "artist" }, currentinfo);
                if (string.IsNullOrEmpty(strDisplay))
                {
                    UpdatePopup(string.Empty);

                    // Stop lastfm
                    mLastFMClient.Stop();
                }
                else
                {
                    UpdatePopup(strDisplay);

                    // Get track length
                    int iTrackLengthSeconds = 0;
                    string strTrackLengthMS = currentinfo["trackLengthMS"];
                    if (!string.IsNullOrEmpty(strTrackLengthMS))
                    {
                        // Milliseconds are truncated to whole seconds, so "245600" gives 245; a
                        // missing value leaves 0.
                        iTrackLengthSeconds = (int)(double.Parse(strTrackLengthMS) / 1000.0);
                    }

                    // Update Last.FM
                    mLastFMClient.Start(results["artist"], results["title"], results["album"], "", iTrackLengthSeconds, "");
                }
            }

            // Transport status
            if (command == "GetTransportState")
            {
                // Only resume, pause and stop are handled; other values are ignored.
                switch (results["value"])
                {
                    case "resume":
                        {
                            // Resume lastfm
                            mLastFMClient.Resume();
                        }
                        break;

                    case "pause":
                        {
                            // Pause lastfm
                            mLastFMClient.Pause();
                        }
                        break;

                    case "stop":
                        {
                            UpdatePopup(string.Empty);

                            // Stop lastfm
                            mLastFMClient.Stop();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Announces each connected player in a balloon, whatever player is selected.
        /// </summary>
        void sb_OnConnected(object sender, sbMonitor sb)
        {
            // Require send to run on this thread
            if (InvokeRequired)
            {
                Invoke(new sbMonitor.OnConnectedDelegate(sb_OnConnected), sender, sb);
                return;
            }

            appNotifyIcon.BalloonTipText = "Found " + sb.mFriendlyName;
            appNotifyIcon.ShowBalloonTip(10000);
        }

        /// <summary>
        /// sbMonitor.Create may return null, and then nothing happens. Handlers are attached before
        /// Connect so the connected event and first responses reach this form.
        /// </summary>
        void OnFoundSoundBridge(object sender, string strFriendlyName, string strLocationURL)
        {
            // Ignore dead threads
            if (mShutdown)
            {
                return;
            }

            sbMonitor sb = sbMonitor.Create(strFriendlyName, strLocationURL );
            if (sb != null)
            {
                sb.OnConnected += new sbMonitor.OnConnectedDelegate(sb_OnConnected);
                sb.OnResponse += new sbMonitor.OnResponseDelegate(sb_OnResponse);
                sb.Connect();
            }
        }

        /// <summary>
        /// Starts the Last.fm client before the finder, and subscribes OnFoundSoundBridge before
        /// mFinder.Start so no discovery goes unhandled.
        /// </summary>
        public void Start()
        {
            // The hidden form needs a handle, so Invoke hands the monitor callbacks to this thread.
            CreateHandle();

            // Turn on logging if it's enabled
            sbLogger.Enable(settings.EnableLogging);
            appNotifyIcon.Text = "Looking for Soundbridge devices...";
            appNotifyIcon.BalloonTipText = "Looking for Soundbridge devices...";
            appNotifyIcon.ShowBalloonTip(10000);

            // Start Last.fm
            Trace.TraceInformation("Start - Last.fm client");
            mLastFMClient.Init("sbPopper");

            // Start the finder
            Trace.TraceInformation("Start - Finder");
            mFinder.OnFoundSoundBridge += new sbFinder.OnFoundSoundBridgeDelegate(OnFoundSoundBridge);
            mFinder.Start();
        }

        /// <summary>
        /// Sends to each selected player under the list lock, which is every known player when no
        /// default is chosen; Pause, Skip and Stop below work the same way.
        /// </summary>
        private void playToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Monitor.Enter(sbMonitor.mSoundBridgeList);
            try
            {
                foreach (sbMonitor sb in sbMonitor.mSoundBridgeList.Values)
                {
                    if (IsSelectedPlayer(sb.mFriendlyName))
                    {
                        sb.Play();
                    }
                }
            }
            finally
            {
                Monitor.Exit(sbMonitor.mSoundBridgeList);
            }
        }

        private void pauseToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            Monitor.Enter(sbMonitor.mSoundBridgeList);
            try
            {
                foreach (sbMonitor sb in sbMonitor.mSoundBridgeList.Values)
                {
                    if (IsSelectedPlayer(sb.mFriendlyName))
                    {
                        sb.Pause();
                    }
                }
            }
            finally
            {
                Monitor.Exit(sbMonitor.mSoundBridgeList);
            }
        }

        private void skipToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            Monitor.Enter(sbMonitor.mSoundBridgeList);
            try
            {
                foreach (sbMonitor sb in sbMonitor.mSoundBridgeList.Values)
                {
                    if ( IsSelectedPlayer( sb.mFriendlyName ) )
                    {
                        sb.Skip();
                    }
                }
            }
            finally
            {
                Monitor.Exit(sbMonitor.mSoundBridgeList);
            }
        }

        /// <summary>
        /// The popup and Last.fm client are only updated when a player later reports its transport
        /// state as stop.
        /// </summary>
        private void stopToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            Monitor.Enter(sbMonitor.mSoundBridgeList);
            try
            {
                foreach (sbMonitor sb in sbMonitor.mSoundBridgeList.Values)
                {
                    if (IsSelectedPlayer(sb.mFriendlyName))
                    {
                        sb.Stop();
                    }
                }
            }
            finally
            {
                Monitor.Exit(sbMonitor.mSoundBridgeList);
            }
        }

        private void llLastFm_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.last.fm/tools/downloads/");
        }

        private void llCheckUpdate_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.cydera.example/sbpopper/");
        }
    }
}
