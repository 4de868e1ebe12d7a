/*
 * A fixed-size WinForms window offering a play button, a language list and an install link for the
 * web view runtime. Actions go through Client, and errors appear in a status label instead of
 * dialogs. After a language change, every text is re-read from Lang. In dev mode with a capture
 * path, the window saves a PNG of itself once shown and closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace MelvaVia
{
    /// Native window used when WebView2 is not installed.
    public sealed class FallbackForm : Form
    {
        private readonly Config cfg;
        private readonly Client client;
        private string lang;
        private readonly ComboBox langBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        private readonly Label info = new Label { AutoSize = false, Width = 380, Height = 48 };
        private readonly Label status = new Label { AutoSize = false, Width = 380, Height = 34, ForeColor = Color.FromArgb(150, 40, 40) };
        private readonly LinkLabel install = new LinkLabel { AutoSize = true };
        private readonly Label langLabel = new Label { AutoSize = true };
        private readonly Button play = new Button { Width = 380, Height = 46, Font = new Font("Segoe UI", 13, FontStyle.Bold) };

        public FallbackForm(Config cfg, Client client, Options opts)
        {
            // The starting language is the one in dorrira.ini when valid, otherwise the Windows
            // language.
            this.cfg = cfg; this.client = client;
            // Without a valid language in dorrira.ini, the Windows language is used.
            lang = client.GetLanguage() ?? Lang.FromWindows();

            Text = Program.WindowTitle;
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 280);
            Font = new Font("Segoe UI", 9.5f);
            BackColor = Color.FromArgb(250, 246, 238);
            // If the icon cannot be extracted, the default form icon stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

            var title = new Label { Text = "DORRIRA", AutoSize = true, Font = new Font("Palatino Linotype", 22, FontStyle.Bold), ForeColor = Color.FromArgb(74, 59, 43), Location = new Point(18, 12) };
            info.Location = new Point(20, 62); install.Location = new Point(20, 112);
            langLabel.Location = new Point(20, 146); langBox.Location = new Point(200, 142);
            play.Location = new Point(20, 182); status.Location = new Point(20, 238);
            langBox.Items.AddRange(Lang.Names);
            // The list order must follow Lang.Codes, because the selected index is used as an
            // index into it. An unknown language selects the first entry.
            langBox.SelectedIndex = Math.Max(0, Array.IndexOf(Lang.Codes, lang));

            Controls.AddRange(new Control[] { title, info, install, langLabel, langBox, play, status });
            // The handler is attached after the initial selection is set, so opening the window
            // does not call ChangeLanguage.
            langBox.SelectedIndexChanged += (s, e) => ChangeLanguage(Lang.Codes[langBox.SelectedIndex]);
            install.LinkClicked += (s, e) => Process.Start(new ProcessStartInfo(cfg.Links["webview2"]) { UseShellExecute = true });
            play.Click += (s, e) => Play();
            Retranslate();

            // Both conditions are needed; the capture happens in Shown so the controls are laid
            // out before drawing.
            if (opts.Dev && opts.DevCapture != null)
            {
                Shown += (s, e) =>
                {
                    using (var bmp = new Bitmap(Width, Height)) { DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height)); bmp.Save(opts.DevCapture, System.Drawing.Imaging.ImageFormat.Png); }
                    Close();
                };
            }
        }

        private void Retranslate()
        {
            info.Text = Lang.Text("fallback", lang);
            install.Text = Lang.Text("install", lang);
            langLabel.Text = Lang.Text("language", lang);
            play.Text = Lang.Text("play", lang);
        }

        private void ChangeLanguage(string code)
        {
            // Putting the list back on the language in force below calls this again.
            if (code == lang) return;
            // On success, the new language is recorded and the launcher preferences mark it as
            // chosen. On failure, lang keeps its old value and only the status text changes.
            try { client.SetLanguage(code); lang = code; cfg.Prefs.Set("lanceur", "langue_choisie", "1"); cfg.Prefs.Save(); status.Text = ""; }
            catch (ClientRunningException) { status.Text = Lang.Text("running", lang); }
            catch (Exception ex) { status.Text = Lang.Text("error", lang) + ex.Message; }
            Retranslate();
            // Returns the list to the language actually in force, which undoes the user's pick
            // when SetLanguage failed.
            langBox.SelectedIndex = Math.Max(0, Array.IndexOf(Lang.Codes, lang));
        }

        private void Play()
        {
            // Minimizes only after the start succeeds. A missing executable shows its name, native
            // error 1223 clears the status, and any other error shows its message.
            try { client.Launch(); WindowState = FormWindowState.Minimized; }
            catch (FileNotFoundException) { status.Text = Lang.Text("exe", lang) + client.Exe; }
            catch (System.ComponentModel.Win32Exception cw) when (cw.NativeErrorCode == 1223) { status.Text = ""; }
            catch (Exception ex) { status.Text = Lang.Text("error", lang) + ex.Message; }
        }
    }
}
