/*
 * Builds one window that serves either players or the cash desk, chosen by a flag. Players chat
 * with a remote AI in topic drafts, buy quota and submit a titled, signed plan. Both sides browse
 * a paged project list, read its thread and run the actions the server lists. Requests go through
 * the injected transport as JSON objects carrying session and binding, and replies are parsed with
 * JavaScriptSerializer. Clicks, tab changes and a two-second timer run their work through Work,
 * whose one-slot semaphore keeps request sequences from interleaving. LoadChat and LoadProjects
 * rebuild the visible state from each response.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class IdeaCenter : Form
{
    /// <summary>
    /// Shared palette: Ink for text, Violet for primary buttons and AI lines, Slate for secondary
    /// text, Mist for backgrounds, Mint for the player's own chat lines and non-player thread
    /// entries.
    /// </summary>
    static readonly Color Ink = Color.FromArgb(32, 39, 69);
    static readonly Color Violet = Color.FromArgb(94, 74, 215);
    static readonly Color Slate = Color.FromArgb(89, 101, 134);
    static readonly Color Mist = Color.FromArgb(244, 246, 253);
    static readonly Color Mint = Color.FromArgb(13, 123, 109);

    /// <summary>
    /// Read-only log that is rebuilt as a whole. Render compares a caller key with the last one
    /// drawn, and only on a change does it clear, redraw through the callback and scroll to the
    /// end, so polling with unchanged data keeps the user's scroll position.
    /// </summary>
    sealed class Conversation : RichTextBox
    {
        /// <summary>
        /// Key of the last rendered content; null after ResetLog, so the next Render with any
        /// non-null key always draws.
        /// </summary>
        string snapshot;
        Font heading, small;

        internal Conversation()
        {
            Dock = DockStyle.Fill; ReadOnly = true; BackColor = Mist; ForeColor = Ink;
            BorderStyle = BorderStyle.None; DetectUrls = false; ScrollBars = RichTextBoxScrollBars.Vertical; TabStop = true;
        }

        internal void ResetLog()
        {
            snapshot = null;
            Clear();
        }

        internal void Render(string key, Action draw)
        {
            if (key == snapshot) return;
            Clear(); draw(); snapshot = key; SelectionStart = TextLength; ScrollToCaret();
        }

        void Part(string text, Color color, Font font)
        {
            // Collapses the selection to the end so the formatting set next applies only to the
            // appended run.
            Select(TextLength, 0);
            SelectionColor = color; SelectionFont = font; SelectionIndent = 16; SelectionRightIndent = 14;
            AppendText(text);
        }

        internal void Say(string author, string stamp, string body, Color color)
        {
            // Author in bold, stamp smaller in Slate, body in the base font; carriage returns are
            // stripped so only \n breaks lines.
            // The run fonts stay with the control, since Mono's RichTextBox keeps using them after
            // they are appended.
            if (heading == null) { heading = new Font(Font, FontStyle.Bold); small = new Font(Font.FontFamily, 9F); }
            Part("\n" + author, color, heading);
            Part("    " + stamp + "\n", Slate, small);
            Part(body.Replace("\r", "") + "\n", Ink, Font);
        }
    }

    /// <summary>
    /// Id/label pair used by the topic combo box, which shows ToString, and by the owner-drawn
    /// project list, which paints Detail as a second line.
    /// </summary>
    sealed class Choice
    {
        public string Id; public string Label; public string Detail;
        public Choice(string id, string label) { Id = id; Label = label; }
        public override string ToString() { return Label; }
    }

    /// <summary>
    /// Host-supplied transport: takes an operation name and request object and returns the reply as
    /// JSON text.
    /// </summary>
    readonly Func<string, object, Task<string>> call;
    /// <summary>
    /// True for the cash-desk window, which has no login, chat or editing tabs and sends requests
    /// as idea-desk.
    /// </summary>
    readonly bool desk;
    /// <summary>
    /// Drives Poll; the tick counts in Poll are in these 2-second steps, so 15 ticks is about 30
    /// seconds.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 2000 };
    readonly Label note = Caption("", 42), quota = Caption("", 44), warning = Caption("", 48);
    readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill, Visible = false, Padding = new Point(17, 8) };
    readonly TabPage chat = Page("AI 互动"), edit = Page("定稿与署名"), inbox = Page("我的创意与消息");
    readonly FlowLayoutPanel access = Bar(), purchases = Bar(), actions = Bar();
    readonly ComboBox drafts = new ComboBox { Width = 265, DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ListBox projects = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
    readonly Conversation transcript = new Conversation(), thread = new Conversation();
    readonly Label counter = Caption("", 0);
    readonly TextBox prompt = Box(500), plan = Box(1500), title = new TextBox { Width = 244, MaxLength = 60 },
        creator = new TextBox { Width = 190, MaxLength = 32 }, reply = Box(1500);
    Button send = null, generate = null, previous = null, next = null;
    /// <summary>
    /// draft is the current topic id, latest the newest finished plan, selected the open project,
    /// generated the id of a plan request whose answer should fill the editor, and proposalId with
    /// lastProposal let repeated submits of the same content reuse one id.
    /// </summary>
    string draft = "", latest = "", selected = "", generated = "", proposalId = "", lastProposal = "";
    int page, tick;
    /// <summary>
    /// waiting is set while any chat item is queued or running, and order while a quota purchase
    /// awaits the cashier; either makes Poll reload the chat every tick.
    /// </summary>
    bool waiting, order;
    /// <summary>
    /// Attached to every Api request; an empty Binding means logged out, and a change of Binding
    /// makes queued Work calls skip their job.
    /// </summary>
    string Session = "", Binding = "";
    readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// requestKey and requestId keep one request id for retries of the same ask until the server
    /// confirms it; unavailable holds the reason sending is blocked and is empty when sending is
    /// allowed.
    /// </summary>
    string requestKey = "", requestId = "", unavailable = "";
    bool sending;
    readonly Dictionary<string, string> unsent = new Dictionary<string, string>();
    /// <summary>
    /// True while LoadProjects refills the list, so the selection events it raises do not open a
    /// project.
    /// </summary>
    bool filling;

    static string Id() { return Guid.NewGuid().ToString(); }
    /// <summary>
    /// Returns an empty string when the dictionary is null or the key is absent; a present null
    /// also becomes empty through Convert.ToString.
    /// </summary>
    static string Get(Dictionary<string, object> d, string key)
    {
        object v;
        return d != null && d.TryGetValue(key, out v) ? Convert.ToString(v) : "";
    }
    /// <summary>
    /// Expects the key to hold an array of objects; a missing key or another shape throws, and Work
    /// shows the error.
    /// </summary>
    static IEnumerable<Dictionary<string, object>> Rows(Dictionary<string, object> d, string key)
    {
        return ((object[])d[key]).Cast<Dictionary<string, object>>();
    }
    /// <summary>
    /// Amounts arrive in hundredths: "1250" becomes 12.50 followed by the currency unit.
    /// </summary>
    static string Money(string value) { return (Convert.ToDecimal(value) / 100M).ToString("0.00") + " 元"; }
    /// <summary>
    /// Unparsable or empty times give an empty string instead of throwing.
    /// </summary>
    static string Stamp(string time)
    {
        DateTimeOffset value;
        if (!DateTimeOffset.TryParse(time, out value)) return "";
        return value.ToLocalTime().ToString("MM-dd HH:mm");
    }
    /// <summary>
    /// Normalizes line endings to CRLF for the text boxes; "a\r\nb" first loses the \r and then
    /// gets it back.
    /// </summary>
    static string Lines(string s) { return s.Replace("\r", "").Replace("\n", "\r\n"); }

    /// <summary>
    /// Maps server codes for packs, statuses, actors, events, actions and payment methods to
    /// labels; ids starting with desk/ show as the cash desk and unknown codes show as they are.
    /// </summary>
    static string DisplayName(string key)
    {
        switch (key)
        {
            case "free": return "免费";
            case "once": return "按次";
            case "day": return "24 小时";
            case "month": return "30 天";
            case "talk": return "沟通中";
            case "store_rejected": return "门店未通过";
            case "rejected": return "未通过";
            case "accepted": return "已通过";
            case "building": return "开发中";
            case "released": return "已上线";
            case "expired": return "已作废";
            case "store": case "owner": return "门店";
            case "player": return "创作者";
            case "vendor": return "官方";
            case "system": return "系统";
            case "reply": return "回复";
            case "approve": return "通过并报官方";
            case "forward": return "转交官方";
            case "reject": return "拒绝";
            case "accept": return "通过";
            case "build": return "开始开发";
            case "release": return "上线";
            case "reopen": return "重新沟通";
            case "expire": return "作废";
            case "timeout": return "转交";
            case "cash": return "现金";
            case "net": return "网费";
            case "refunded": return "已退款";
            case "failed": return "未付款";
            case "cancelled": return "已取消";
            default: return key.StartsWith("desk/") ? "收银台" : key;
        }
    }

    /// <summary>
    /// Height 0 gives an auto-sized inline label for toolbars, any other height a label docked to
    /// the top at that height; mnemonics are off so ampersands in server text stay literal.
    /// </summary>
    static Label Caption(string text, int h)
    {
        return new Label { Text = text, AutoSize = h == 0, Height = h, Dock = h == 0 ? DockStyle.None : DockStyle.Top,
            TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 5, 6, 4), UseMnemonic = false };
    }
    /// <summary>
    /// One-row toolbar that scrolls rather than wraps when its buttons overflow.
    /// </summary>
    static FlowLayoutPanel Bar() { return new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, WrapContents = false, AutoScroll = true }; }
    static TabPage Page(string label) { return new TabPage(label) { BackColor = Color.White, Padding = new Padding(12) }; }
    static TextBox Box(int len)
    {
        return new TextBox { Dock = DockStyle.Fill, Multiline = true, MaxLength = len,
            ScrollBars = ScrollBars.Vertical, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
    }

    static void Style(Button b, bool primary)
    {
        b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0; b.Cursor = Cursors.Hand;
        b.BackColor = primary ? Violet : Color.FromArgb(235, 237, 252); b.ForeColor = primary ? Color.White : Ink;
        b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        b.Padding = new Padding(primary ? 16 : 9, 4, primary ? 16 : 9, 4);
    }

    static void Help(FlowLayoutPanel bar, string name, string description)
    {
        Button b = FeatureHelp.Button(name, description); Style(b, false);
        b.Padding = new Padding(0); bar.Controls.Add(b);
    }

    /// <summary>
    /// The click runs through Work, so the button waits for any running request and its errors land
    /// in the status line.
    /// </summary>
    Button Add(FlowLayoutPanel bar, string label, Func<Task> run)
    {
        Button b = new Button { Text = label, AutoSize = true }; Style(b, false); bar.Controls.Add(b);
        b.Click += async (_1, _2) => await Work(run); return b;
    }

    /// <summary>
    /// Disposing a control removes it from its parent, so index 0 is taken again until the
    /// container is empty.
    /// </summary>
    static void Empty(Control container)
    {
        while (container.Controls.Count > 0) container.Controls[0].Dispose();
    }

    /// <summary>
    /// Poll calls pass poll=true and are dropped while the gate is busy, so timer ticks never pile
    /// up. Binding is captured before waiting; if a logout or another login changed it meanwhile,
    /// the job is skipped.
    /// </summary>
    async Task Work(Func<Task> run, bool poll = false)
    {
        if (IsDisposed || (poll && gate.CurrentCount == 0)) return;
        string snapshot = Binding;
        await gate.WaitAsync();
        try
        {
            if (IsDisposed || snapshot != Binding) return;
            await run();
        }
        catch (Exception e)
        {
            // Errors after the window closed are dropped because no control can show them.
            if (IsDisposed) return;
            // For a player, an error asking to rescan logs out locally: the binding, inputs,
            // transcripts, topic list, project list, request keys and saved replies are all
            // cleared and the login bar returns.
            if (e.Message.Contains("重新扫码") && !desk)
            {
                Binding = ""; tabs.Visible = false; access.Visible = true;
                prompt.Clear(); creator.Clear(); title.Clear(); plan.Clear(); reply.Clear();
                transcript.ResetLog(); thread.ResetLog();
                draft = selected = generated = latest = requestKey = requestId = lastProposal = proposalId = "";
                page = 0; drafts.Items.Clear(); projects.Items.Clear(); unsent.Clear();
                waiting = order = false; Empty(actions); Empty(purchases);
            }
            else if (e.Message.Contains("上机") || e.Message.Contains("身份已变化"))
            {
                Binding = ""; Close(); return;
            }
            note.Text = e.Message; note.ForeColor = Color.Firebrick;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Neutral status text; LoadChat checks for the Firebrick color so it does not overwrite an
    /// error with this.
    /// </summary>
    void Info(string s) { note.Text = s; note.ForeColor = Slate; }

    /// <summary>
    /// The dispose check after the await stops callers from touching controls of a window closed
    /// mid-request; the cast throws if the reply is not a JSON object.
    /// </summary>
    async Task<Dictionary<string, object>> Raw(string op, object input)
    {
        string text = await call(op, input);
        if (IsDisposed) throw new OperationCanceledException();
        return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(text);
    }

    /// <summary>
    /// Turns the anonymous request object into a dictionary by a serialize-and-parse round trip,
    /// then adds op, session and binding.
    /// </summary>
    Task<Dictionary<string, object>> Api(string op, object body)
    {
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        Dictionary<string, object> data = (Dictionary<string, object>)serializer.DeserializeObject(serializer.Serialize(body));
        data["op"] = op; data["session"] = Session; data["binding"] = Binding;
        return Raw(desk ? "idea-desk" : "idea", data);
    }

    /// <summary>
    /// login is called only by the player login button and returns true when logging in succeeded,
    /// after which Start reloads the session.
    /// </summary>
    public IdeaCenter(Func<string, object, Task<string>> transport, bool cashier, Func<Form, bool> login = null)
    {
        call = transport; desk = cashier;
        Text = desk ? "收银台 · 游戏创意" : "我想做游戏";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterParent; Font = new Font("Microsoft YaHei UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Mist; ForeColor = Ink; ClientSize = new Size(950, 654); MinimumSize = new Size(800, 546);
        Padding = new Padding(14);
        Label header = Caption(desk ? "  游戏创意     /     门店接待" : "  我想做游戏     /     创意工作室", 58);
        header.BackColor = Ink; header.ForeColor = Color.White;
        header.Font = new Font(Font.FontFamily, 14F, FontStyle.Bold);
        Button explain = FeatureHelp.Button(Text, desk
            ? "跟进玩家提交的游戏方案，查看消息并回复。办理前请核对方案和玩家。"
            : "与 AI 讨论想法，定稿并署名后提交方案。在我的创意与消息查看处理进度。AI 互动额度和套餐单独计算。");
        Style(explain, false); explain.Padding = new Padding(0);
        // Placed from the header's width and anchored right so it follows the right edge on
        // resize.
        explain.Anchor = AnchorStyles.Top | AnchorStyles.Right; explain.Location = new Point(header.Width - 46, 14);
        header.Controls.Add(explain);
        note.Dock = DockStyle.Bottom;
        // Later-added controls dock first, so the header takes the top, the note the bottom and
        // the tabs fill the rest.
        Controls.Add(tabs); Controls.Add(access); Controls.Add(note); Controls.Add(header);

        if (!desk)
        {
            access.Controls.Add(Caption("登录后开始创作", 0)); Add(access, "微信登录", async () =>
            {
                if (login(this)) await Start();
            }); Add(access, "刷新登录状态", Start);
            BuildChat(); tabs.TabPages.Add(chat); tabs.TabPages.Add(edit);
        }
        else inbox.Text = "门店创意";
        BuildInbox(); tabs.TabPages.Add(inbox);
        // Opening the inbox reloads projects through Work; the other tabs only change the status
        // hint.
        tabs.SelectedIndexChanged += async (_1, _2) =>
        {
            if (tabs.SelectedTab == inbox) await Work(LoadProjects);
            else if (tabs.SelectedTab == chat) Info("AI 由 DeepSeek 提供，请勿提供敏感信息。成功回复计 1 次。");
            else Info("提交前请核对创作者署名和定稿内容。");
        };
        // The timer starts after the first load attempt, so no poll precedes it.
        Shown += async (_1, _2) => { await Work(Start); if (!IsDisposed) timer.Start(); };
        timer.Tick += async (_1, _2) => await Work(Poll, true);
        FormClosed += (_1, _2) => timer.Dispose();
    }

    /// <summary>
    /// A player fetches session and binding first; with no binding it stops with a login hint and
    /// the tabs stay hidden. Otherwise, and always at the desk, the tabs appear and projects load
    /// when the inbox is showing.
    /// </summary>
    async Task Start()
    {
        if (!desk)
        {
            Dictionary<string, object> start = await Raw("idea-session", new { });
            Session = Get(start, "session"); Binding = Get(start, "binding");
            if (Binding.Length == 0) { Info("请扫码登录。AI 互动内容交由 DeepSeek 处理，请勿发送个人敏感信息。"); return; }
            await LoadChat();
            Info("AI 由 DeepSeek 提供，仅支持文字交流与策划。请勿提供敏感信息。成功回复计 1 次。");
        }
        access.Visible = false; tabs.Visible = true;
        if (desk || tabs.SelectedTab == inbox) await LoadProjects();
        else prompt.Focus();
    }

    /// <summary>
    /// Every 3rd tick a player checks the session. The chat reloads every tick while a reply or
    /// purchase is pending, otherwise every 30 ticks, or every 6 while sending is blocked. Projects
    /// reload every 10 ticks on the inbox when no reply is being typed; otherwise a player's unread
    /// count refreshes on tick 1 and every 15th.
    /// </summary>
    async Task Poll()
    {
        if (!tabs.Visible) return;
        tick++;
        if (!desk && tick % 3 == 0)
        {
            Dictionary<string, object> session = await Raw("idea-session", new { peek = true });
            // A differing session or binding closes the window; clearing Binding first makes Work
            // calls waiting on the gate skip their job.
            if (Get(session, "session") != Session || Get(session, "binding") != Binding) { Binding = ""; Close(); }
            if (IsDisposed || !Visible) return;
        }
        if (!desk && (waiting || order || tick % (unavailable.Length == 0 ? 30 : 6) == 0)) await LoadChat();
        if (tick % 10 == 0 && tabs.SelectedTab == inbox && reply.TextLength == 0 && !reply.Focused)
            await LoadProjects();
        else if (!desk && tabs.SelectedTab != inbox && (tick == 1 || tick % 15 == 0))
            await Notices();
    }

    void BuildChat()
    {
        FlowLayoutPanel bar = Bar(); drafts.Margin = new Padding(3, 8, 8, 3); bar.Controls.Add(drafts);
        Add(bar, "新话题", async () => await Switch(Id()));
        Add(bar, "刷新", async () => { Info("正在刷新…"); await LoadChat(); });
        Help(bar, "AI 互动", "输入想法，按回车发送，Shift + 回车换行。成功回复消耗 1 次，生成失败不扣次数。整理成方案后可编辑署名，再决定是否提交。聊天不会向收银台展示。");
        // SelectionChangeCommitted fires only for user picks, not for the SelectedIndex that
        // LoadChat sets, so refilling the list does not switch topics.
        drafts.SelectionChangeCommitted += async (_1, _2) =>
        {
            if (drafts.SelectedItem is Choice c) await Work(async () => await Switch(c.Id));
        };

        FlowLayoutPanel compose = Bar(); compose.Dock = DockStyle.Bottom; compose.FlowDirection = FlowDirection.RightToLeft;
        purchases.Dock = DockStyle.Bottom;
        send = new Button { Text = "发送", AutoSize = true }; Style(send, true); compose.Controls.Add(send);
        generate = new Button { Text = "整理成方案", AutoSize = true }; Style(generate, false); compose.Controls.Add(generate);
        // Send makes its own Work call, so these handlers call it directly.
        send.Click += async (_1, _2) => await Send(false);
        generate.Click += async (_1, _2) => await Send(true);
        compose.Controls.Add(counter); counter.ForeColor = Slate;
        prompt.Dock = DockStyle.Bottom; prompt.Height = 78; prompt.AccessibleName = "输入你的游戏想法";
        prompt.TextChanged += (_1, _2) => Count(); Count();
        // Suppressing the key press keeps Enter from also adding a line break.
        prompt.KeyDown += async (_1, e) => { if (e.KeyCode == Keys.Return && !e.Shift) { e.SuppressKeyPress = true; await Send(false); } };
        quota.ForeColor = Violet; quota.Height = 36;
        chat.Controls.Add(transcript); chat.Controls.Add(prompt); chat.Controls.Add(compose);
        chat.Controls.Add(purchases); chat.Controls.Add(quota); chat.Controls.Add(bar);

        FlowLayoutPanel names = Bar();
        names.Controls.Add(Caption("游戏名称", 0)); names.Controls.Add(title);
        names.Controls.Add(Caption("游戏创作者（必填）", 0)); names.Controls.Add(creator);
        FlowLayoutPanel editor = Bar(); editor.Dock = DockStyle.Bottom;
        Button submit = Add(editor, "提交署名方案", Submit); Style(submit, true);
        // Copies the newest finished plan into the editor, asking first only when the editor holds
        // text.
        Add(editor, "填入最近生成的方案", async () =>
        {
            if (latest.Length == 0) throw new Exception("请先在 AI 互动中整理游戏方案");
            if (plan.Text.Length == 0 || Confirm("用最近生成的方案替换当前文本？")) plan.Text = Lines(latest);
        });
        Help(editor, "定稿与署名", "填写游戏名、创作者署名与文字方案。提交后门店或官方会收到这三项内容，聊天记录保持私密。");
        edit.Controls.Add(plan); edit.Controls.Add(editor);
        edit.Controls.Add(Caption("最多 1500 字。只提交名称、署名和下方定稿。AI 聊天记录不会发给门店或官方审核人员。", 46));
        edit.Controls.Add(names);
    }

    /// <summary>
    /// Cancel is the default button, so Enter in the dialog declines.
    /// </summary>
    bool Confirm(string s) { return MessageBox.Show(this, s, Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.OK; }

    /// <summary>
    /// On refusal it reloads the chat, which also puts the combo box back on the current topic.
    /// Clearing latest and generated keeps a plan from the old topic out of the editor.
    /// </summary>
    async Task Switch(string id)
    {
        if ((plan.Text.Length > 0 || prompt.Text.Length > 0 || title.Text.Length > 0) &&
            !Confirm("切换话题会清空未提交的编辑内容，继续吗？")) { await LoadChat(); return; }
        draft = id; prompt.Clear(); plan.Clear(); title.Clear(); latest = ""; generated = "";
        await LoadChat();
    }

    void Count() { counter.Text = "Enter 发送   ·   Shift + Enter 换行      " + prompt.TextLength + " / 500"; }

    /// <summary>
    /// Sending and plan generation are blocked together while a send is in flight, a reply is
    /// pending or unavailable holds a reason.
    /// </summary>
    void CanSend()
    {
        send.Enabled = generate.Enabled = !sending && !waiting && unavailable.Length == 0;
        send.Text = sending ? "发送中…" : waiting ? "等待回复" : "发送";
        send.BackColor = send.Enabled ? Violet : Color.FromArgb(223, 225, 242);
    }

    /// <summary>
    /// full asks for a plan, with a fixed summary request when the prompt is empty. The checks run
    /// before taking the gate for quick feedback and again inside Work, since the topic, pending
    /// state or quota may change while waiting.
    /// </summary>
    async Task Send(bool full)
    {
        if (sending) return;
        if (waiting || unavailable.Length > 0) { Info(waiting ? "正在等待 AI 回复，请稍候。" : unavailable); return; }
        string input = prompt.Text, text = input.Trim(), topic = draft;
        if (full && text.Length == 0) text = "请将我们讨论的创意整理为一份游戏文字方案。";
        if (text.Length == 0) { Info("先说说你的想法吧。"); prompt.Focus(); return; }
        if (full && plan.Text.Length > 0 && !Confirm("重新整理后将替换编辑中的方案，继续吗？")) return;
        sending = true; CanSend(); Info("正在发送…");
        try { await Work(async () =>
        {
            if (topic != draft || topic.Length == 0) throw new Exception("话题已经改变，请在当前话题重新发送。");
            if (waiting || unavailable.Length > 0) throw new Exception(waiting ? "正在等待 AI 回复，请稍候。" : unavailable);
            // The key ties the request id to topic, mode and text: a retry after an unconfirmed
            // send resends the same id, while any change gets a fresh one.
            string key = topic + "\0" + full + "\0" + text;
            if (key != requestKey) { requestKey = key; requestId = Id(); }
            var item = await Api("ask", new { draft = topic, request = requestId, text, plan = full });
            if (Get(item, "id").Length == 0) throw new Exception("还未收到发送确认，请重试。");
            requestKey = requestId = "";
            // LoadChat later matches this id to copy the finished plan into the editor.
            if (full) generated = Get(item, "id");
            // Cleared only if the user has not typed more during the request.
            if (prompt.Text == input) prompt.Clear();
            waiting = true; Info("已发送，正在等待 AI 回复…"); await LoadChat();
        });
        } finally { sending = false; if (!IsDisposed) { CanSend(); if (tabs.SelectedTab == chat) prompt.Focus(); } }
    }

    /// <summary>
    /// Fetches the home view when no topic is chosen, otherwise the topic's chat. With no topic it
    /// takes the first listed one and loads again, or makes a new id when none exist; for example
    /// topics A and B make draft A and a second call fetches A's chat.
    /// </summary>
    async Task LoadChat()
    {
        var data = await Api(draft.Length == 0 ? "home" : "chat", new { draft });
        var choices = Rows(data, "drafts").Select(x => new Choice(Get(x, "draft"), Get(x, "title"))).ToList();
        if (draft.Length == 0)
        {
            draft = choices.Count == 0 ? Id() : choices[0].Id;
            if (choices.Count > 0) { await LoadChat(); return; }
        }
        // A topic the server does not list yet, such as a new one, is shown first under the
        // new-topic label.
        if (!choices.Any(x => x.Id == draft)) choices.Insert(0, new Choice(draft, "新话题"));
        drafts.Items.Clear();
        drafts.Items.AddRange(choices.ToArray());
        drafts.SelectedIndex = choices.FindIndex(x => x.Id == draft);
        // before records whether a reply was pending so the hint below can replace the waiting
        // text; waiting and latest are recomputed from the history.
        bool before = waiting; var history = Rows(data, "history").ToArray(); waiting = false; latest = "";
        // The serialized history is the render key, so an unchanged history leaves the transcript
        // and its scroll position alone.
        transcript.Render(new JavaScriptSerializer().Serialize(history), () =>
        {
            if (history.Length == 0) transcript.Say("AI 创意助手", "从一个想法开始", "你想做一款什么游戏？可以说说角色、目标，或者一条有趣的规则。\n\n例如，雨滴能点亮石板，怎样设计第一关？", Violet);
            foreach (var item in history)
            {
                string state = Get(item, "state");
                transcript.Say("我", Stamp(Get(item, "created")), Get(item, "prompt"), Mint);
                transcript.Say((bool)item["plan"] ? "游戏方案" : "AI 创意助手", state == "failed" ? "未扣次数" : "",
                    state == "queued" || state == "running" ? "正在思考…" : Get(item, "answer"), state == "failed" ? Color.Firebrick : Violet);
            }
        });
        // Any queued or running item keeps waiting on; the last finished plan in history order
        // becomes latest.
        foreach (var item in history)
        {
            string state = Get(item, "state");
            if (state == "queued" || state == "running") waiting = true;
            if (state == "done" && (bool)item["plan"])
            {
                latest = Get(item, "answer");
                // Only the answer to this window's own plan request fills the editor and opens the
                // edit tab, once; clearing generated stops repeats on later polls.
                if (Get(item, "id") == generated) { plan.Text = Lines(latest); generated = ""; tabs.SelectedTab = edit; }
            }
        }
        int remaining = Convert.ToInt32(data["remaining"]); bool ready = (bool)data["ready"];
        // sale and active may come back null; Get turns that into empty values.
        var sale = (Dictionary<string, object>)data["sale"]; string saleState = Get(sale, "state");
        // A purchase in these states still awaits the cashier, which hides purchase buttons and
        // keeps Poll reloading.
        order = new[] { "quoted", "pending", "submitted", "review" }.Contains(saleState);
        string renew = Stamp(Get((Dictionary<string, object>)data["active"], "expires"));
        unavailable = !ready ? "AI 未启用或平台今日预算已用完，请联系门店或稍后刷新。" : remaining <= 0 ? "次数已用完，可查看可购套餐或稍后刷新。" : "";
        quota.Text = DisplayName(Get(data, "pack")) + "  ·  剩余 " + remaining + " / " + Get(data, "limit") + " 次" +
            (renew.Length == 0 ? "" : " · " + renew + " 到期") +
            (order ? "　" + DisplayName(Get(sale, "method")) + " " + Money(Get(sale, "retail")) + " · 等待收银确认" : waiting ? "　正在等待 AI 回复…" : "　" + unavailable);
        CanSend();
        // Only on the chat tab; an error stays visible unless a send just ran or a reply was
        // pending before.
        if (tabs.SelectedTab == chat && (sending || before || note.Text == "" || note.ForeColor != Color.Firebrick))
            Info(waiting ? "已发送，正在等待 AI 回复…" : "AI 由 DeepSeek 提供，仅支持文字交流与策划。请勿提供敏感信息。成功回复计 1 次。");
        Empty(purchases); purchases.Visible = false;
        // Purchase buttons appear only when the AI is ready, quota is exactly zero and nothing is
        // pending; during a day or month pack only the per-use pack is offered.
        if (ready && remaining == 0 && !order && !waiting)
        {
            string method = Get(data, "method");
            foreach (var p in Rows(data, "plans"))
            {
                string pack = Get(p, "pack");
                if (pack != "once" && (Get(data, "pack") == "day" || Get(data, "pack") == "month")) continue;
                // Example: a month plan with quota 20 and price 3000 by cash reads as the 30-day
                // label, 20 per day, cash, 30.00 yuan.
                string label = DisplayName(pack) + " " + Get(p, "quota") + (pack == "month" ? " 次/天" : " 次") + " · " + DisplayName(method) + " " + Money(Get(p, "price"));
                Add(purchases, label, () => Buy(p, method, label));
                purchases.Visible = true;
            }
        }
    }

    /// <summary>
    /// Asks for confirmation with the chosen pack's validity rule, sends the purchase with a fresh
    /// request id, then sets order so the chat shows it awaiting the cashier.
    /// </summary>
    async Task Buy(Dictionary<string, object> p, string method, string label)
    {
        string pack = Get(p, "pack"), purpose = pack == "once" ? "付款即重置，至北京时间零点或当前套餐到期，以较早者为准。"
            : pack == "month" ? "自付款起连续 30 天，每天北京时间零点重置。" : "自付款起 24 小时有效，跨零点不重置。";
        if (!Confirm("购买本店 AI 互动 · " + label + "\n" + purpose + "\n请在收银台核实并支付，确认后生效。")) return;
        await Api("buy", new { request = Id(), pack, amount = p["price"], method, quota = p["quota"] });
        order = true; await LoadChat();
    }

    /// <summary>
    /// All three fields are trimmed and required. The id is reused while title, creator and plan
    /// are unchanged. On success title and plan are cleared, the creator is kept, and the inbox
    /// opens at page 0; its LoadProjects waits on the gate until this call ends.
    /// </summary>
    async Task Submit()
    {
        string title = this.title.Text.Trim(), creator = this.creator.Text.Trim(), plan = this.plan.Text.Trim().Replace("\r", "");
        if (title.Length == 0 || creator.Length == 0 || plan.Length == 0) throw new Exception("请填写游戏名称、游戏创作者署名和完整文字方案");
        if (!Confirm("《" + title + "》\n游戏创作者\u3000" + creator + "\n确认提交定稿，交由本店或官方跟进？")) return;
        string key = title + "\0" + creator + "\0" + plan;
        if (key != lastProposal) { lastProposal = key; proposalId = Id(); }
        await Api("submit", new { title, creator, plan, request = proposalId });
        this.title.Clear(); this.plan.Clear(); page = 0; SelectProject(""); tabs.SelectedTab = inbox;
    }

    void BuildInbox()
    {
        Panel side = new Panel { Dock = DockStyle.Left, Width = 257, Padding = new Padding(0, 0, 12, 0) };
        FlowLayoutPanel paging = Bar(); paging.Dock = DockStyle.Bottom;
        previous = Add(paging, "上页", async () => { page = Math.Max(0, page - 1); await LoadProjects(); });
        next = Add(paging, "下页", async () => { page++; await LoadProjects(); });
        Add(paging, "刷新", LoadProjects);
        FlowLayoutPanel heading = Bar();
        Label label = Caption(desk ? "创意列表" : "已提交的创意", 0); label.ForeColor = Violet;
        label.Font = new Font(Font, FontStyle.Bold);
        heading.Controls.Add(label); Help(heading, desk ? "门店创意" : "我的创意与消息",
            desk ? "左边选择创意，右边核对方案、署名和截止时间。回复会发给创作者。通过或转交后由官方处理，门店不能再修改。拒绝后本次沟通结束。"
            : "选择已提交的创意查看处理进度。收到消息后请在 48 小时内回复，逾期项目作废。人工沟通不消耗 AI 次数。");
        projects.BorderStyle = BorderStyle.None; projects.BackColor = Mist; projects.ForeColor = Ink;
        projects.DrawMode = DrawMode.OwnerDrawFixed; projects.ItemHeight = 62; projects.HorizontalScrollbar = false;
        // Paints each project as a bold title over a status-and-time line, with the selected row
        // in violet.
        projects.DrawItem += (sender, e) =>
        {
            // Guards the -1 index passed for an empty list.
            if (e.Index < 0 || e.Index >= projects.Items.Count) return;
            Choice item = (Choice)projects.Items[e.Index];
            Rectangle bounds = e.Bounds; bool current = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush fill = new SolidBrush(current ? Violet : Mist)) e.Graphics.FillRectangle(fill, bounds);
            Rectangle line = new Rectangle(bounds.X + 12, bounds.Y + 6, bounds.Width - 22, bounds.Height / 2 - 5);
            var format = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
            using (Font title = new Font(Font, FontStyle.Bold))
                TextRenderer.DrawText(e.Graphics, item.Label, title, line, current ? Color.White : Ink, format);
            line.Offset(0, bounds.Height / 2 - 5);
            using (Font small = new Font(Font.FontFamily, 9F))
                TextRenderer.DrawText(e.Graphics, item.Detail, small, line, current ? Color.White : Slate, format);
            e.DrawFocusRectangle();
        };
        side.Controls.Add(projects); side.Controls.Add(paging); side.Controls.Add(heading);
        projects.SelectedIndexChanged += async (_1, _2) =>
        {
            // Skips events caused by LoadProjects refilling the list or reselecting the open
            // project.
            if (projects.SelectedItem is Choice c && !filling && c.Id != selected)
                await Work(async () => { SelectProject(c.Id); await ShowProject(); });
        };
        actions.Dock = DockStyle.Bottom; reply.Dock = DockStyle.Bottom; reply.Height = 76;
        reply.AccessibleName = desk ? "回复创作者" : "回复门店或官方";
        warning.ForeColor = Mint; warning.Height = 44;
        inbox.Controls.Add(thread); inbox.Controls.Add(reply); inbox.Controls.Add(actions);
        inbox.Controls.Add(warning); inbox.Controls.Add(side); reply.Visible = false;
    }

    /// <summary>
    /// Saves the reply text of the project being left, or drops its entry when empty, then restores
    /// any saved reply for the new one and clears actions, thread and warning until ShowProject
    /// fills them. Reselecting the open project keeps the typed reply.
    /// </summary>
    void SelectProject(string id)
    {
        if (selected == id) return;
        if (selected.Length > 0)
        {
            if (reply.TextLength == 0) unsent.Remove(selected);
            else unsent[selected] = reply.Text;
        }
        selected = id; reply.Text = unsent.ContainsKey(id) ? unsent[id] : "";
        Empty(actions); thread.ResetLog(); reply.Visible = false; warning.Text = "";
    }

    async Task LoadProjects()
    {
        var data = await Api("list", new { page });
        var rows = Rows(data, "rows").ToList();
        previous.Enabled = page > 0;
        // More than 30 rows enable the next page; only the first 30 are listed.
        next.Enabled = rows.Count > 30;
        var choices = rows.Take(30).Select(x => new Choice(Get(x, "id"), Get(x, "title"))
        {
            Detail = (Get(x, "waiting") == (desk ? "store" : "player") ? "● 待回复" : DisplayName(Get(x, "status"))) + "    " + Stamp(Get(x, "updated"))
        }).ToList();
        filling = true; projects.BeginUpdate();
        try
        {
            projects.Items.Clear(); projects.Items.AddRange(choices.ToArray());
            // Keeps the open project selected if it is on this page, otherwise the first row,
            // since a -1 from FindIndex becomes 0.
            projects.SelectedIndex = choices.Count == 0 ? -1 : Math.Max(0, choices.FindIndex(x => x.Id == selected));
        }
        finally { projects.EndUpdate(); filling = false; }
        SelectProject(choices.Count == 0 ? "" : choices[projects.SelectedIndex].Id);
        await ShowProject();
        // The unread count from Notices decides which status hint the inbox shows.
        int newCount = await Notices();
        if (tabs.SelectedTab == inbox)
            Info(newCount > 0 ? (desk ? "有创意等待门店回复，24 小时无人沟通将转交官方。" : "有新消息，请在 48 小时内回复，否则项目作废。") :
                (desk ? (bool)data["view"] ? "仅显示交给本店的创意。回复与审核权限由业主设置。" : "业主未开放查看权限。" : "与门店和官方的沟通不消耗 AI 次数。"));
    }

    /// <summary>
    /// Shows the server's count of items needing attention in the inbox tab title when nonzero, and
    /// returns it.
    /// </summary>
    async Task<int> Notices()
    {
        var data = await Api("notice", new { });
        int count = Convert.ToInt32(data["count"]);
        inbox.Text = (desk ? "门店创意" : "我的创意与消息") + (count == 0 ? "" : " (" + count + ")");
        return count;
    }

    /// <summary>
    /// Loads the selected project, shows its status and deadline, renders the plan and messages
    /// keyed on the whole response, and adds one button per allowed action; the reply box appears
    /// only when there is at least one action.
    /// </summary>
    async Task ShowProject()
    {
        if (selected.Length == 0)
        {
            warning.Text = "暂无创意";
            thread.Render("empty", () => { thread.Say(desk ? "门店创意" : "我的创意", "",
                desk ? "收到玩家提交的方案后，你可以在这里跟进。" : "提交署名方案后，可以在这里查看进度和回复。", Violet); });
            return;
        }
        Dictionary<string, object> r = await Api("detail", new { id = selected });
        Dictionary<string, object> item = (Dictionary<string, object>)r["item"];
        string waiting = Get(item, "waiting"), deadline = Stamp(Get(item, "deadline"));
        warning.Text = DisplayName(Get(item, "status")) + "　" +
            (waiting == "player" ? "等待创作者回复 · 截至 " + deadline : waiting == "store" ? "等待门店回复 · 截至 " + deadline : waiting == "vendor" ? "等待官方跟进" : "");
        thread.Render(new JavaScriptSerializer().Serialize(r), () =>
        {
            thread.Say("《" + Get(item, "title") + "》", "创作者   " + Get(item, "creator"), Get(item, "plan"), Violet);
            foreach (var message in Rows(r, "messages"))
            {
                string actor = Get(message, "actor");
                thread.Say(DisplayName(actor) + " · " + DisplayName(Get(message, "event")), Stamp(Get(message, "created")),
                    Get(message, "body"), actor == "player" ? Violet : Mint);
            }
        });
        Empty(actions); reply.Visible = ((object[])r["actions"]).Length > 0;
        foreach (string action in ((object[])r["actions"]).Cast<string>())
        {
            Button b = Add(actions, DisplayName(action), async () =>
            {
                // The item was captured when the buttons were built, so a click after switching
                // projects is ignored.
                if (selected != Get(item, "id")) return;
                string body = reply.Text, content = body.Trim().Replace("\r", "");
                if (action == "reply" && content.Length == 0) throw new Exception("请先填写回复内容。");
                // Every action except a plain reply asks first, and sends the reply text along,
                // even if empty.
                if (action != "reply")
                {
                    if (!Confirm("确认" + DisplayName(action) + "《" + Get(item, "title") + "》？\n填写的内容会同步给创作者。")) return;
                }
                // revision is sent back as received, tying the action to the version shown.
                await Api("act", new { id = Get(item, "id"), revision = item["revision"], action, text = content });
                // Cleared only if unchanged during the request, so text typed meanwhile survives.
                if (reply.Text == body) { reply.Clear(); unsent.Remove(selected); }
                await LoadProjects();
            });
            if (action == "reply") Style(b, true);
            if (action == "reject") b.ForeColor = Color.Firebrick;
        }
    }
}
