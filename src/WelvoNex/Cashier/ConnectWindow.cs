/*
 * Pairs a cashier with a store server and returns a live StoreConnection through a modal dialog.
 * The constructor builds the form and tries to load a saved authorization, which is encrypted for
 * the current Windows user. The submit button and the re-request button both call Start. Start
 * validates the input. It then either reuses the saved authorization or calls Request, which polls
 * the server until the pairing is allowed, and connects a StoreConnection before closing with OK.
 * Only new pairings pass to Remember. The shared attempt field marks a request in flight; submit
 * and closing use it to cancel that request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelvoNex.Cashier {
    // Connects a standalone cashier to the store server: the user enters the
    // server IP (optionally with a TCP port) and the cashier number. A first
    // connection is paired by a six-digit code confirmed on the server, and
    // the authorization is remembered for the current Windows user.
    internal sealed class ConnectWindow : Form {
        private const int DefaultPort = 17863;
        internal readonly TextBox address = new TextBox();
        internal readonly TextBox number = new TextBox();
        internal readonly Button submit = new Button();
        internal readonly Button again = new Button();
        internal readonly Label note = new Label();
        internal readonly Label code = new Label();
        /// <summary>
        /// Path of the encrypted authorization file in the transport's per-user directory.
        /// </summary>
        private readonly string file;
        /// <summary>
        /// The decoded saved authorization, or null when the file is absent or unreadable; Start
        /// compares its address and number with the input to decide on the quick path.
        /// </summary>
        private Dictionary<string, object> saved;
        /// <summary>
        /// Non-null only while a Start call owns a request; doubles as the in-flight flag for
        /// submit, closing and re-entry.
        /// </summary>
        private CancellationTokenSource attempt;
        /// <summary>
        /// Set when the user closed the window mid-request, so Start's cleanup finishes the close.
        /// </summary>
        private bool closing;
        public StoreConnection Connection { get; private set; }

        private Label Caption(string text, int x, int y, int w, int h, float size,
            Color color, bool bold = false) {
            var label = new Label {
                Text = text,
                Bounds = new Rectangle(x, y, w, h),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = color,
                Font = new Font(Font.FontFamily, size, bold ? FontStyle.Bold : FontStyle.Regular),
            };
            // The label is added to the form itself; a caller may re-parent it, as the title band
            // does.
            Controls.Add(label);
            return label;
        }

        private void Field(TextBox field, int x, int width, int limit, int index) {
            var frame = new Panel { Bounds = new Rectangle(x, 176, width, 43), BackColor = DeskStyle.Mist };
            field.BorderStyle = BorderStyle.None;
            field.Font = new Font("Segoe UI", 13, FontStyle.Bold);
            field.ForeColor = DeskStyle.Ink;
            field.BackColor = frame.BackColor;
            field.MaxLength = limit;
            field.Bounds = new Rectangle(12, 9, width - 24, 27);
            field.TabIndex = index;
            frame.TabIndex = index;
            frame.Controls.Add(field);
            Controls.Add(frame);
            // The underline is teal while the inner text box has focus, so each focus change must
            // invalidate the frame to repaint it.
            frame.Paint += delegate(object sender, PaintEventArgs e) {
                using (Pen pen = new Pen(field.Focused ? DeskStyle.Teal : DeskStyle.Line, 2)) {
                    e.Graphics.DrawLine(pen, 0, frame.Height - 1, frame.Width, frame.Height - 1);
                }
            };
            field.GotFocus += delegate { frame.Invalidate(); };
            field.LostFocus += delegate { frame.Invalidate(); };
            // Any edit hides the re-request button, because it applies only to the address and
            // number that just failed.
            field.TextChanged += delegate { again.Visible = false; };
        }

        public ConnectWindow() {
            Text = "旺一旺 · 连接收银台";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Font = new Font("Microsoft YaHei UI", 10);
            BackColor = Color.White;
            ForeColor = DeskStyle.Ink;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(482, 414);

            // ---- title band: brand mark, title and help button
            var band = new Panel {
                Dock = DockStyle.Top, Height = 105, BackColor = DeskStyle.Navy, TabIndex = 4,
            };
            Controls.Add(band);
            band.Controls.Add(new DeskMark { Location = new Point(29, 29) });
            Label title = Caption("旺一旺收银台", 90, 17, 300, 40, 17, Color.White, true);
            Label site = Caption("连接门店服务端", 92, 57, 300, 26, 10, DeskStyle.Mint);
            // Adding these to the band moves them out of the form's controls, where Caption put
            // them, so band coordinates apply.
            band.Controls.Add(title);
            band.Controls.Add(site);
            Button guide = FeatureHelp.Button("连接收银台", "填写门店服务端窗口显示的 IP 和本机编号，通常使用 01。" +
                "首次连接或更换设备时，请在服务端核对六位数字后允许接入。" +
                "同编号的原独立收银台将失效。以后使用当前 Windows 账户打开时可沿用授权。");
            guide.Location = new Point(421, 37);
            DeskStyle.Action(guide, true, false);
            band.Controls.Add(guide);

            // ---- fields
            Caption("服务端 IP", 32, 132, 250, 32, 10, DeskStyle.Ink, true);
            Caption("收银台编号", 346, 132, 114, 32, 10, DeskStyle.Ink, true);
            Field(address, 32, 294, 21, 0);
            Field(number, 346, 104, 10, 1);
            address.AccessibleName = "服务端 IP";
            number.AccessibleName = "收银台编号";
            number.Text = "01";
            note.Bounds = new Rectangle(32, 230, 418, 53);
            note.ForeColor = DeskStyle.Slate;
            note.Text = "填写服务端窗口显示的地址，例如 192.168.1.10。\n首次连接需在门店服务端核对六位数字。";
            note.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(note);
            // The six-digit verification code shows while a request waits;
            // after a failed reconnect with saved authorization, "重新申请接入"
            // takes its place.
            code.Bounds = new Rectangle(32, 284, 418, 39);
            code.TextAlign = ContentAlignment.MiddleCenter;
            code.ForeColor = DeskStyle.Teal;
            code.BackColor = DeskStyle.Pale;
            code.Font = new Font("Segoe UI", 17, FontStyle.Bold);
            code.Visible = false;
            Controls.Add(code);
            again.Text = "重新申请接入";
            again.TabIndex = 3;
            again.Bounds = new Rectangle(32, 284, 150, 36);
            DeskStyle.Action(again, false, false);
            again.Visible = false;
            // renew = true forces a fresh pairing even when the input matches the saved
            // authorization.
            again.Click += async delegate { await Start(true); };
            Controls.Add(again);
            submit.Bounds = new Rectangle(32, 338, 418, 46);
            submit.TabIndex = 2;
            submit.Text = "连接门店";
            DeskStyle.Action(submit, false, true);
            submit.Font = new Font(Font.FontFamily, 11, FontStyle.Bold);
            submit.Click += async delegate {
                // While a request runs, the same button cancels it instead of starting another.
                if (attempt != null) attempt.Cancel();
                else await Start(false);
            };
            Controls.Add(submit);
            AcceptButton = submit;
            // Closing while a request waits cancels it first; the window
            // closes once the request has wound down.
            FormClosing += delegate(object sender, FormClosingEventArgs args) {
                // The OK check lets the close that success triggers go through even though attempt
                // is still set at that moment.
                if (attempt != null && DialogResult != DialogResult.OK
                    && args.CloseReason == CloseReason.UserClosing) {
                    args.Cancel = true;
                    closing = true;
                    attempt.Cancel();
                }
            };

            file = Path.Combine(Transport.UserDirectory, "station.bin");
            try {
                if (File.Exists(file)) {
                    byte[] protectedBytes = File.ReadAllBytes(file);
                    // Decryption works only for the Windows user who saved the file, so another
                    // account lands in the catch below.
                    byte[] plain = ProtectedData.Unprotect(protectedBytes, null,
                        DataProtectionScope.CurrentUser);
                    saved = (Dictionary<string, object>)Data.Parse(Encoding.UTF8.GetString(plain));
                    address.Text = Data.Str(saved, "address");
                    // The "00" format turns a saved 1 into "01", matching the default text.
                    number.Text = Data.Num(saved, "number").ToString("00");
                    note.Text = "已记住上次连接的门店。核对地址和编号后即可连接。"
                        + "\n更换电脑或编号时，需要重新确认接入。";
                }
            } catch (Exception) {
                // Any failure here (decrypt, parse, cast, missing key) leaves the fields as
                // entered and skips the quick path.
                saved = null; // an unreadable store can simply be re-entered
                note.Text = "未能读取上次的连接信息，请重新连接门店。";
            }
            Shown += delegate {
                address.Focus();
                address.SelectAll();
            };
        }

        // The authorization is encrypted for the current Windows user.
        private void Remember(Dictionary<string, object> profile) {
            // Written to a temporary file first, then swapped into place.
            string final = file + "." + Guid.NewGuid().ToString("N");
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                byte[] bytes = Encoding.UTF8.GetBytes(Data.Serialize(profile));
                File.WriteAllBytes(
                    final,
                    ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
                // An existing file is replaced in place; otherwise the temporary file is renamed.
                // Either way the file is never left half written.
                if (File.Exists(file)) File.Replace(final, file, null);
                else File.Move(final, file);
            } catch (Exception) {
                // A save failure does not stop the connection; only the next start loses the quick
                // path.
                MessageBox.Show(this, "已连接，但本机无法保存授权。下次启动需要再次核对。",
                    "连接门店", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } finally {
                // After a successful replace or move the temporary name no longer exists, so this
                // only removes leftovers from a failed write.
                try { File.Delete(final); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        private static string Digest(string text) {
            using (SHA256 sha = SHA256.Create()) {
                return Data.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }

        private async Task<Dictionary<string, object>> Request(
            string ip, int port, int slot, string display, CancellationToken cancel) {
            // The 32 random bytes become a 64-character hex token. Only its SHA-256 hash goes to
            // the server, and the token itself is kept in the returned authorization.
            var bytes = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
                rng.GetBytes(bytes);
            }
            string token = Data.Hex(bytes);
            string hash = Digest(token);
            // Empty on the first call; afterwards it echoes the pin the server assigned, so later
            // polls refer to the same request.
            string pin = "";
            Uri uri = new UriBuilder("https", ip, port).Uri;
            var deadline = Stopwatch.StartNew();
            using (Transport transport = new Transport()) {
                // Poll while the server confirms; the request is given up
                // after about two minutes.
                try {
                    // Each round takes one call plus a 1250 ms pause, and the loop stops trying
                    // once 119 seconds have passed.
                    while (deadline.Elapsed.TotalSeconds < 119) {
                        cancel.ThrowIfCancellationRequested();
                        // The call itself gets no token, so a cancel during a call takes effect
                        // only after it returns, at the check below.
                        var reply = (Dictionary<string, object>)await Task.Run(() =>
                            transport.Call(uri, pin, "cashier-pair", "", "", "",
                                new { number = slot, keyhash = hash }));
                        pin = Data.Str(reply, "pin");
                        cancel.ThrowIfCancellationRequested();
                        if (Data.Str(reply, "state") == "allowed") {
                            // This dictionary is the authorization that StoreConnection consumes
                            // and Remember persists.
                            return new Dictionary<string, object> {
                                { "address", display }, { "hosts", new object[] { ip } },
                                { "port", port },
                                { "pin", pin }, { "store", Data.Str(reply, "store") },
                                { "token", token }, { "number", slot },
                            };
                        }
                        // A pending reply must carry a 64-character pin; anything else is an
                        // unexpected reply.
                        if (Data.Str(reply, "state") != "pending" || pin.Length != 64) {
                            throw new IOException("请检查门店服务端版本。");
                        }
                        // The code is computed from the server's pin, the key hash and the number,
                        // so both sides can display the same digits. The first 8 hex digits are
                        // read as a number and reduced mod 1000000: "0000ffff" gives 65535, shown
                        // as "065535", and "ffffffff" gives 967295.
                        string verification = Digest(pin + "|" + hash + "|" + slot);
                        code.Text = (Convert.ToUInt32(verification.Substring(0, 8), 16) % 1000000)
                            .ToString("D6");
                        code.Visible = true;
                        note.Text = "请在门店服务端点击「核对接入」，确认编号和下方核对码一致后允许连接。两分钟内有效。";
                        // A cancel during this wait throws OperationCanceledException, which the
                        // catch below absorbs.
                        await Task.Delay(1250, cancel);
                    }
                } catch (OperationCanceledException) {
                }
                // Withdraw a request the user cancelled.
                if (cancel.IsCancellationRequested) {
                    // With no pin yet, the server holds no request to withdraw. Errors from the
                    // withdrawal are ignored, so the cancellation still surfaces.
                    if (pin != "") {
                        try { await Task.Run(() => transport.Call(uri, pin, "cashier-pair", "", "", "",
                            new { number = slot, keyhash = hash, withdraw = true })); }
                        catch (Exception) { }
                    }
                    // Rethrows the cancellation so Start reports it as cancelled, not as expired.
                    cancel.ThrowIfCancellationRequested();
                }
                // Reached when the time runs out without approval.
                throw new IOException("接入申请已过期，请重新连接。");
            }
        }

        private async Task Start(bool renew) {
            // True once this call has started a request and must clean up after it.
            bool owned = false;
            StoreConnection client = null;
            int port = DefaultPort;
            bool quick = false;
            CancellationToken cancel = CancellationToken.None;
            try {
                // A second click, or a re-request while one is running, does nothing.
                if (attempt != null) return; // a request is in flight
                note.ForeColor = Color.Firebrick;
                string[] text = address.Text.Trim().Split(':');
                IPAddress ip;
                if (text.Length > 2 || !IPAddress.TryParse(text[0], out ip)
                    || ip.AddressFamily != AddressFamily.InterNetwork
                    || ip.ToString() != text[0]
                    || ip.GetAddressBytes()[0] == 0
                    || ip.GetAddressBytes()[0] >= 224
                    || (text.Length == 2 && (!int.TryParse(text[1], out port)
                        || port < 1 || port > 65535))) {
                    note.Text = "请输入正确的服务端 IPv4 地址，例如 192.168.1.10。";
                    address.Focus();
                    return;
                }
                int slot;
                if (!int.TryParse(number.Text, out slot) || slot < 1) {
                    note.Text = "收银台编号必须是正整数。";
                    number.Focus();
                    return;
                }
                string display = ip + (port == DefaultPort ? "" : ":" + port);
                // Reuses the saved authorization only when both the display address and the number
                // match it exactly.
                if (!renew && Data.Str(saved, "address") == display
                    && Data.Num(saved, "number") == slot) {
                    quick = true;
                }
                attempt = new CancellationTokenSource();
                owned = true;
                cancel = attempt.Token;
                again.Visible = false;
                address.Enabled = number.Enabled = false; // one request at a time
                note.Text = "正在连接门店服务端…";
                note.ForeColor = DeskStyle.Slate;
                submit.Text = "取消连接"; // the window stays closeable; this cancels
                Dictionary<string, object> authorization = quick ? saved : null;
                if (!quick) {
                    authorization = await Request(
                        ip.ToString(), port, slot, display, cancel);
                }
                // Checked again after the await because a cancel can arrive just as pairing
                // succeeds.
                cancel.ThrowIfCancellationRequested();
                client = new StoreConnection(authorization, false);
                await Task.Run(() => client.Connect());
                cancel.ThrowIfCancellationRequested();
                if (!quick) {
                    // Persist only after the client has proved the newly
                    // allowed pairing.
                    Remember(authorization);
                }
                Connection = client;
                // Clearing the local hands ownership to the Connection property, so the finally
                // block does not dispose it.
                client = null;
                DialogResult = DialogResult.OK;
            } catch (Exception exc) {
                // The user may have closed the window while the request ran.
                if (IsDisposed) return;
                note.ForeColor = Color.Firebrick;
                // Cancellation takes precedence. A WebException points at the network and port,
                // and other errors, such as Request's IOExceptions, show their own message.
                note.Text = cancel.IsCancellationRequested
                    ? "已取消连接。请勿批准已取消的申请。"
                    : exc is WebException
                        ? "连接失败，请核对服务端 IP、服务状态和 TCP 端口 " + port + "。"
                        : exc.Message;
                // Offered only after a quick-path failure, so the user can drop the saved
                // authorization and pair anew.
                again.Visible = quick && !cancel.IsCancellationRequested;
            } finally {
                if (owned) {
                    if (client != null) client.Dispose();
                    attempt.Dispose();
                    attempt = null;
                    if (!IsDisposed) {
                        address.Enabled = number.Enabled = true;
                        code.Visible = false;
                        submit.Text = "连接门店";
                        // Completes a close that FormClosing deferred; attempt is null now, so the
                        // close is not cancelled again.
                        if (closing) Close();
                    }
                }
            }
        }
    }
}
