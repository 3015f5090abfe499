/*
 * A Windows Forms cashier window that polls a store connection every 4.5 seconds. It shows active
 * orders, seats, a paged order journal, reward records and an owner page, and sends each staff
 * action to the store as a named operation through Api. Every button click, tab switch and timer
 * tick runs through Work, which keeps one shared busy flag so only one operation runs at a time
 * and which delays an exit request until that operation ends. RefreshDesk is the hub: it connects
 * or re-fetches the desk snapshot, picks the visible tabs from the returned policy and admin
 * flags, fills the order and seat grids, and reloads the journal or reward page when needed.
 * Dialogs built by Fields and CheckoutOrder collect input, and each change is followed by a reload
 * so the grids show the store's current state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelvoNex.Cashier {
    class Desk : Form {
        /// <summary>
        /// Window message code for a close request; WndProc intercepts it so closing the window
        /// only minimizes it unless an exit was requested.
        /// </summary>
        const int WM_CLOSE = 0x10;
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Converts a local or UTC time to whole Unix seconds; the cast drops the fraction, so
        /// 00:00:10.9 UTC on the epoch day gives 10.
        /// </summary>
        static long Seconds(DateTime t) { return (long)(t.ToUniversalTime() - Epoch).TotalSeconds; }
        /// <summary>
        /// Reads the row's "created" Unix seconds and shows it in local time without the year, as
        /// used by order, reward and history rows.
        /// </summary>
        static string Stamp(Dictionary<string, object> r) {
            return Epoch.AddSeconds(Data.Num(r, "created")).ToLocalTime().ToString("MM-dd HH:mm:ss");
        }
        /// <summary>
        /// Amounts travel as integer cents and are shown as yuan with two decimals, so 12345 shows
        /// as "123.45" and -50 as "-0.50".
        /// </summary>
        static string Money(long n) { return (n / 100M).ToString("0.00"); }
        readonly StoreConnection store;
        readonly Label title = new Label(), status = new Label(), connection = new Label(), pending = new Label();
        readonly TabControl tabs = new TabControl();
        readonly TabPage orders = new TabPage("确认扣费"), seats = new TabPage("机位"), journal = new TabPage("日志查询"), owner = new TabPage("业主管理");
        /// <summary>
        /// All three grids come from Grid, so they are DeskGrid instances and Fill can show a
        /// page-specific empty message on them.
        /// </summary>
        readonly ListView queue = Grid(), machines = Grid(), records = Grid();
        readonly TabPage gifts = new TabPage("待确认奖励");
        readonly ListView giftRows = Grid();
        readonly TextBox giftSearch = new TextBox { Width = 190 };
        /// <summary>
        /// giftCursor is the "seq" of the last row on the shown reward page (0 when the page is
        /// empty). giftBefore is the "before" value that loaded the shown page; long.MaxValue means
        /// the newest page, and timer refreshes reuse it to stay on the same page.
        /// </summary>
        long giftCursor, giftBefore = long.MaxValue;
        /// <summary>
        /// giftFilter is the search last sent, after any status label was mapped to its key.
        /// giftSnapshot is the serialized rows of the shown page, so a refresh that returns
        /// identical rows leaves the grid untouched.
        /// </summary>
        string giftFilter = "", giftSnapshot;
        Button giftMore;
        readonly TextBox search = new TextBox { Width = 175 };
        readonly ComboBox filter = Choices("全部状态", "等候确认", "办理中", "待核实", "扣款成功", "扣款失败", "已拒绝", "已关闭", "已退款");
        /// <summary>
        /// Maps order status keys from the store to display text; State falls back to the raw key
        /// for anything not listed here.
        /// </summary>
        readonly Dictionary<string, string> states = new Dictionary<string, string> {
            { "pending", "等候确认" }, { "submitted", "办理中" }, { "review", "待核实" },
            { "paid", "扣款成功" }, { "failed", "扣款失败" }, { "rejected", "已拒绝" }, { "cancelled", "已关闭" }, { "refunded", "已退款" }, { "granted", "权益已开通" }
        };
        /// <summary>
        /// Index-aligned with the filter combo's items: item i sends filterKeys[i], and index 0
        /// sends an empty state, meaning all statuses. A new status must be added to both at the
        /// same position.
        /// </summary>
        readonly string[] filterKeys = { "", "pending", "submitted", "review", "paid", "failed", "rejected", "cancelled", "refunded" };
        /// <summary>
        /// Default journal range runs from midnight seven days ago to midnight tomorrow, fixed when
        /// the form is built and not moved later.
        /// </summary>
        readonly DateTimePicker logFrom = Clock(DateTime.Today.AddDays(-7)), logTo = Clock(DateTime.Now.AddDays(1).Date);
        readonly TextBox summary = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None };
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread and shares the busy flag with
        /// button handlers without locking.
        /// </summary>
        readonly Timer timer = new Timer { Interval = 4500 };
        readonly Button manage, usage, closeUsage;
        readonly Button ideas;
        /// <summary>
        /// UTC time before which RefreshDesk skips re-querying the idea notice count; MinValue
        /// forces the next refresh to query it.
        /// </summary>
        DateTime nextIdeas = DateTime.MinValue;
        Button logMore;
        Dictionary<string, object> desk, shop;
        /// <summary>
        /// busy is owned by Work. connected false makes RefreshDesk call Connect instead of the
        /// "desk" operation. exiting lets WndProc pass a close through. exitPending remembers an
        /// exit requested while an operation was running.
        /// </summary>
        bool busy, connected, exiting, exitPending;
        /// <summary>
        /// "cursor" value of the last journal row shown, sent as "before" for the next page;
        /// long.MaxValue asks for the newest page.
        /// </summary>
        long logCursor = long.MaxValue;
        /// <summary>
        /// Parameters of the last first-page journal search. Next-page requests reuse them with a
        /// new cursor, so edits made to the search controls in the meantime do not mix into the
        /// paging.
        /// </summary>
        Dictionary<string, object> logQuery;

        /// <summary>
        /// Maps reward status keys to display text. GiftList also uses it in reverse, so typing a
        /// status label into the reward search sends the matching key.
        /// </summary>
        readonly Dictionary<string, string> giftStates = new Dictionary<string, string> {
            { "pending", "待确认" }, { "approved", "待发放" }, { "issuing", "发放中" }, { "review", "待核实" },
            { "issued", "已发放" }, { "void", "已作废" }
        };

        /// <summary>
        /// Builds the header, the tab pages and the owner toolbar and wires the events; nothing is
        /// sent to the store until the Shown handler runs the first refresh.
        /// </summary>
        public Desk(StoreConnection client) {
            store = client;
            Text = "obtafen · 收银台";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Font = new Font("Microsoft YaHei UI", 9F);
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen; MinimumSize = new Size(860, 510);
            Size = new Size(1140, 680);
            BackColor = DeskStyle.Mist;
            ForeColor = DeskStyle.Ink;

            var header = Bar();
            header.BackColor = DeskStyle.Navy;
            header.Padding = new Padding(15, 11, 12, 10);

            var brand = new Panel { Size = new Size(300, 52), Margin = new Padding(0, 0, 12, 0) };
            brand.Controls.Add(new DeskMark { Location = new Point(0, 3) });
            title.SetBounds(56, 0, 242, 29);
            title.Font = new Font(Font.FontFamily, 13f, FontStyle.Bold);
            title.AutoEllipsis = true; title.UseMnemonic = false;
            title.ForeColor = Color.White;
            title.Text = "门店收银台";
            connection.SetBounds(57, 30, 240, 22);
            connection.ForeColor = DeskStyle.Mint;
            connection.Text = "正在连接…";
            brand.Controls.Add(title); brand.Controls.Add(connection);
            header.Controls.Add(brand);

            Add(header, "刷新", async () => {
                // On the reward tab this resets the page to the newest one; the reward reload
                // inside RefreshDesk then keeps the current filter but restarts paging.
                if (tabs.SelectedTab == gifts) giftBefore = long.MaxValue;
                await RefreshDesk();
            });
            // The address button exists only when the connection is not local and its Number is 0.
            // Clearing connected makes the next RefreshDesk go through Connect with the new host.
            if (!store.Local && store.Number == 0) {
                Add(header, "服务器地址", async () => {
                    var values = Fields("门店服务器地址", "输入本店服务器的计算机名或局域网 IP。留空可使用导出时记录的地址。", new[] { "地址" }, new[] { store.OverrideHost });
                    if (values == null) return;
                    store.OverrideHost = values[0]; connected = false;
                    await RefreshDesk();
                });
            }
            manage = Add(header, "业主管理", Manage); manage.Visible = false;
            // Toggles reward review. If the desk already reports rewardOwner, it locks and drops
            // the management value. Otherwise it unlocks with a password, keeps the management
            // value from the reply, and opens the reward page.
            Add(header, "奖励复核", async () => {
                if (Data.Str(desk, "rewardOwner") == "True") {
                    await Api("lock", new { });
                    store.Management = "";
                    await RefreshDesk();
                    return;
                }
                var v = Fields("业主复核", "请输入本店在业主后台设置的奖励复核密码。", new[] { "密码" }, null, true);
                if (v == null) return;
                var unlocked = (Dictionary<string, object>)await Api("award-unlock", new { password = v[0] });
                store.Management = Data.Str(unlocked, "management");
                await RefreshDesk();
                // Selecting the tab raises SelectedIndexChanged, but that handler returns at once
                // because busy is still set, so the first page is loaded explicitly next.
                tabs.SelectedTab = gifts;
                await GiftList(false);
            });
            ideas = Add(header, "游戏创意", async () => {
                // The idea dialog gets a callback that forwards each operation through Api and
                // returns the reply serialized.
                using (var center = new IdeaCenter(async (op, data) => Data.Serialize(await Api(op, data)), true, null)) center.ShowDialog(this);
                // Resetting nextIdeas makes this refresh re-read the pending idea count right
                // after the dialog closes.
                nextIdeas = DateTime.MinValue; await RefreshDesk();
            });
            var leave = new Button { Text = "退出收银台", AutoSize = true, Padding = new Padding(5, 2, 5, 2) };
            // When idle the form closes at once. During an operation only exitPending is set, and
            // Work's finally block closes the form when that operation ends.
            leave.Click += (_, __) => { exitPending = true; if (!busy) { exiting = true; Close(); } };
            header.Controls.Add(leave);
            // Runs after every header button, including the exit button, has been added, so all of
            // them get the same styling and margins.
            foreach (var b in header.Controls.OfType<Button>()) { DeskStyle.Action(b, true); b.Margin = new Padding(4, 10, 3, 6); }

            tabs.Dock = DockStyle.Fill;
            DeskStyle.Navigation(tabs);
            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(15, 14, 15, 0) };
            body.Controls.Add(tabs);
            status.Padding = new Padding(17, 0, 0, 0); status.UseMnemonic = false; status.AutoSize = false;
            // Windows Forms docks controls in reverse order of addition, so header takes the top
            // first, status the bottom, and body fills what is left.
            status.Height = 30; status.TextAlign = ContentAlignment.MiddleLeft; status.Dock = DockStyle.Bottom; Controls.Add(body); Controls.Add(status); Controls.Add(header);

            // The order toolbar shows only the actions the selected status allows: checkout for
            // pending, submitted or review; reject only for pending; failed for submitted or
            // review; review only for submitted. These match the checks in CheckoutOrder and
            // OrderAction.
            Configure(orders, queue, OrderColumns(), bar => {
                pending.AutoSize = true; pending.Padding = new Padding(12, 7, 12, 7); pending.Margin = new Padding(3, 3, 12, 3);
                pending.BackColor = DeskStyle.Pale; pending.ForeColor = DeskStyle.Teal; bar.Controls.Add(pending);
                var pay = Add(bar, "办理扣费", CheckoutOrder);
                DeskStyle.Action(pay, false, true);
                var exceptions = new Dictionary<string, Button>();
                foreach (var entry in new[] { "拒绝|reject", "确认失败|failed", "待核实|review" }) {
                    var action = entry.Split('|');
                    // action is declared inside the loop, so each button's lambda captures its own
                    // operation name and label.
                    exceptions[action[1]] = Add(bar, action[0], () => OrderAction(queue, action[1], action[0]));
                }
                var history = Add(bar, "明细", () => History(queue));
                Action update = () => {
                    // The selected order's status; empty when nothing is selected.
                    var state = queue.SelectedItems.Count == 0 ? "" : Data.Str(Selected(queue), "status");
                    pay.Enabled = state == "pending" || state == "submitted" || state == "review";
                    exceptions["reject"].Visible = state == "pending";
                    exceptions["failed"].Visible = state == "submitted" || state == "review";
                    exceptions["review"].Visible = state == "submitted";
                    history.Enabled = state != "";
                };
                queue.SelectedIndexChanged += (_, __) => update();
                // Called once here so the buttons start in the no-selection state before any data
                // arrives.
                update();
            });
            Configure(gifts, giftRows,
                new[] { "状态|90", "昵称|110", "玩家|90", "活动|135", "周期|95", "游戏|110", "条件与名次|150", "网费（元）|85", "达标时间|112", "记录号|205", "规则版本|250", "赠送流水|125", "会员|110" },
                bar => {
                    bar.Controls.Add(Caption("活动 / 日期 / 昵称 / 玩家 / 状态 / 游戏"));
                    bar.Controls.Add(giftSearch);
                    Add(bar, "查询", () => GiftList(false));
                    giftMore = Add(bar, "下一页", () => GiftList(true));
                    // Stays disabled until a reward query returns a full page of 100 rows.
                    giftMore.Enabled = false;
                    // Each reward button sends its operation key through GiftAction; unlike the
                    // order toolbar, no status check is made here before sending.
                    foreach (var entry in new[] { "业主复核|approve", "领取发放|take", "已赠送|issued", "待核实|review", "更正|correct", "作废|void" }) {
                        var item = entry.Split('|');
                        Add(bar, item[0], () => GiftAction(item[0], item[1]));
                    }
                });
            Configure(seats, machines, new[] { "机位|170", "昵称|190", "当前会员|310" }, bar => {
                Add(bar, "核验会员 / 换机", () => SeatAction(false));
                Add(bar, "登记下机", () => SeatAction(true));
            });
            // The journal grid has the order columns plus three more, matching JournalRow, which
            // appends three values to OrderRow.
            Configure(journal, records, OrderColumns().Concat(new[] { "付款方式|92", "收款流水号|175", "退款流水号|175" }).ToArray(), bar => {
                bar.Controls.Add(search);
                bar.Controls.Add(filter);
                Add(bar, "查询", () => Journal(false));
                logMore = Add(bar, "下一页", () => Journal(true));
                Add(bar, "明细", () => History(records));
                Add(bar, "登记退款", () => OrderAction(records, "refund", "登记退款"));
            });
            var dates = Bar();
            dates.Controls.Add(Caption("开始")); dates.Controls.Add(logFrom); dates.Controls.Add(Caption("结束")); dates.Controls.Add(logTo);
            // Added after Configure put the toolbar on the page, so with reverse-order docking
            // this date bar sits above the search toolbar.
            journal.Controls.Add(dates);
            var ownerBar = Bar();
            Add(ownerBar, "营业汇总", Summary);
            Add(ownerBar, "游戏设置", Settings);
            Add(ownerBar, "备份数据库", async () => {
                var r = (Dictionary<string, object>)await Api("backup", new Dictionary<string, object>());
                Note("门店备份已保存至 backups\\" + Data.Str(r, "file"));
            });
            // The cutoff date defaults to today. After the store records the close, the summary is
            // reloaded so the new entry shows.
            usage = Add(ownerBar, "登记网耗", Usage); closeUsage = Add(ownerBar, "截止汇总", async () => {
                var v = Fields("登记截止汇总", "核对门店流水后，按所填日期汇总。", new[] { "截止日期" }, new[] { DateTime.Today.ToString("yyyy-MM-dd") });
                if (v == null) return;
                await Api("usage-close", new { cutoff = v[0] }); await Summary(); Note("截止汇总已登记。");
            });
            // Both usage buttons stay hidden until Summary reads usageEnabled from the store.
            usage.Visible = closeUsage.Visible = false;
            ownerBar.Controls.Add(FeatureHelp.Button("业主管理", "查看本店汇总、管理上架版本、登记网耗或备份数据库。无活动时游戏免费，活动扣款请在业主后台设置。"));
            owner.BackColor = summary.BackColor = Color.White; owner.Padding = new Padding(12);
            owner.Controls.Add(summary); owner.Controls.Add(ownerBar);

            logMore.Enabled = false;
            // Switching to the journal or reward tab loads it. When an operation is already
            // running the switch loads nothing, and the page keeps its old rows until the next
            // query or refresh.
            tabs.SelectedIndexChanged += async (_, __) => {
                if (busy) return;
                if (tabs.SelectedTab == journal) await Work(() => Journal(false));
                if (tabs.SelectedTab == gifts) await Work(() => GiftList(false));
            };
            // The timer starts only after the first refresh has finished; Work catches a failure,
            // so the timer starts even when the first connect fails.
            Shown += async (_, __) => { await Work(RefreshDesk); timer.Start(); };
            timer.Tick += async (_, __) => {
                // Ticks are skipped while busy, so Work's "please wait" notice does not overwrite
                // the status line, and while minimized, so a hidden window stops polling.
                if (!busy && WindowState != FormWindowState.Minimized) await Work(RefreshDesk);
            };
            FormClosed += (_, __) => { timer.Stop(); timer.Dispose(); };
        }

        /// <summary>
        /// A close request (title-bar button, Alt+F4, or Close itself) minimizes the window unless
        /// exiting is set. That is why the exit paths set exiting before calling Close.
        /// </summary>
        protected override void WndProc(ref Message m) {
            if (m.Msg == WM_CLOSE && !exiting) { WindowState = FormWindowState.Minimized; return; }
            base.WndProc(ref m);
        }

        static Label Caption(string name) { return new Label { Text = name, AutoSize = true, Margin = new Padding(4, 7, 1, 2) }; }
        static DateTimePicker Clock(DateTime value) { return new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm", Width = 150, Value = value }; }
        /// <summary>
        /// Selecting the first item keeps SelectedIndex at 0 or above, so Journal's filterKeys
        /// lookup never gets -1.
        /// </summary>
        static ComboBox Choices(params string[] options) { var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 108 }; c.Items.AddRange(options); c.SelectedIndex = 0; return c; }
        static ListView Grid() { return new DeskGrid(); }
        /// <summary>
        /// Column specs as "header|width". OrderRow must return its ten cells in this same order.
        /// </summary>
        static string[] OrderColumns() { return new[] { "机位|58", "昵称|90", "会员|126", "金额（元）|90", "状态|92", "项目|119", "兑换码|76", "用途|103", "时间|119", "订单号|176" }; }
        static FlowLayoutPanel Bar() {
            return new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(0, 6, 0, 10), BackColor = Color.White, WrapContents = true };
        }

        /// <summary>
        /// Parses each "header|width" spec into a column, lets the caller fill the toolbar, and
        /// appends a help button. The page's Text must be a key of descriptions, or the lookup
        /// throws KeyNotFoundException.
        /// </summary>
        static void Configure(TabPage page, ListView list, string[] columns, Action<FlowLayoutPanel> build) {
            page.BackColor = Color.White; page.Padding = new Padding(12, 4, 12, 12);
            foreach (var item in columns) { var parts = item.Split('|'); list.Columns.Add(parts[0], int.Parse(parts[1])); }
            var bar = Bar(); build(bar);
            var descriptions = new Dictionary<string, string> {
                { "确认扣费", "选中订单点“办理扣费”，核对机位、游戏、兑换码、付款会员和金额。昵称和兑换码只供查找。实际扣款成功后点“确认已收款”，系统自动生成收银交易流水号。现金收款仍需填写流水。结果不明先查原单。" },
                { "机位", "昵称跟随玩家登录与改名更新。请核验本次上机会员，办理换机或下机。登记下机将结束当前游玩。" },
                { "日志查询", "按收款或退款流水号、昵称、兑换码、游戏名或订单号查找原订单，点明细查看付款方式、流水与操作记录。实际退款完成后再登记，避免重复退款。" },
                { "待确认奖励", "进入本页自动查询，停留时刷新当前页。清空筛选后点“查询”可查看最新记录。\n\n业主复核后，获授权的收银台才能领取发放。核对玩家和金额，实际赠送网费后登记流水，避免重复发放。" }
            };
            var help = FeatureHelp.Button(page.Text, descriptions[page.Text]);
            DeskStyle.Action(help, false);
            bar.Controls.Add(help);
            page.Controls.Add(list); page.Controls.Add(bar);
        }

        /// <summary>
        /// Every toolbar button runs its action through Work, so all of them share the busy guard
        /// and show failures in the status line.
        /// </summary>
        Button Add(FlowLayoutPanel bar, string name, Func<Task> action) {
            var button = new Button { Text = name, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(5, 2, 5, 2) };
            DeskStyle.Action(button, false);
            button.Click += async (_, __) => await Work(action);
            bar.Controls.Add(button); return button;
        }

        /// <summary>
        /// busy is a plain flag because the awaits here resume on the UI thread. An exception's
        /// message is shown in red as the user-facing error, which is why helpers such as Selected
        /// and Fields callers throw messages meant for staff.
        /// </summary>
        async Task Work(Func<Task> action) {
            if (busy) { Note("正在刷新，请稍后再操作。"); return; }
            busy = true;
            try { await action(); }
            catch (Exception ex) { if (!IsDisposed) { status.ForeColor = Color.Firebrick; status.Text = ex.Message; } }
            finally {
                busy = false;
                // Completes an exit that was requested while this operation was running.
                if (exitPending && !IsDisposed) { exiting = true; Close(); }
            }
        }

        /// <summary>
        /// Runs the blocking store call on the thread pool so the window stays responsive; the
        /// result comes back on the UI thread.
        /// </summary>
        Task<object> Api(string op, object body) { return Task.Run(() => store.Call(op, body)); }

        void Note(string text) {
            status.ForeColor = Color.FromArgb(28, 83, 64);
            status.Text = text;
        }

        /// <summary>
        /// Hides a page by removing it from TabPages and shows it by appending it, so a page that
        /// is shown again moves to the end of the tab row.
        /// </summary>
        static void VisiblePage(TabControl control, TabPage page, bool show) {
            if (show && !control.TabPages.Contains(page)) control.TabPages.Add(page);
            if (!show && control.TabPages.Contains(page)) control.TabPages.Remove(page);
        }

        /// <summary>
        /// No policy in the desk snapshot means full access; with a policy, a feature is allowed
        /// only when its value is exactly 1.
        /// </summary>
        bool Allowed(string key) {
            var policy = Data.Object(desk, "policy");
            return policy == null || Data.Num(policy, key) == 1;
        }

        async Task RefreshDesk() {
            try {
                // Without a connection, Connect itself returns the desk snapshot; otherwise the
                // "desk" operation re-fetches it.
                if (!connected) desk = await Task.Run(() => store.Connect());
                else desk = (Dictionary<string, object>)await Api("desk", new Dictionary<string, object>());
            } catch {
                connected = false;
                connection.Text = "连接中断 · 正在重试"; connection.ForeColor = Color.Salmon;
                tabs.Enabled = false; manage.Enabled = false;
                throw;
            }
            // The form can be closed while the call is in flight; nothing below may touch disposed
            // controls.
            if (IsDisposed) return;
            // True on the first success after start-up or after a failure; used below to show the
            // connected address and reload the journal once.
            var reconnected = !connected;
            connected = true;
            tabs.Enabled = true;
            connection.ForeColor = DeskStyle.Mint; connection.Text = "●  已连接    /    收银台" + (store.Number > 0 ? " " + store.Number.ToString("00") : "");
            shop = Data.Object(desk, "shop");
            title.Text = Data.Str(shop, "name"); Text = title.Text + " · 旺一旺收银台";
            // Drops the local management value when the snapshot reports neither admin nor
            // reward-owner rights, so later calls stop sending it.
            if (Data.Str(desk, "admin") != "True" && Data.Str(desk, "rewardOwner") != "True") store.Management = "";
            VisiblePage(tabs, gifts, Data.Str(desk, "rewards") == "True");
            // When the reward page is hidden, its rows and paging state are cleared so it starts
            // fresh if it reappears.
            if (!tabs.TabPages.Contains(gifts)) {
                giftRows.Items.Clear(); giftSnapshot = null; giftCursor = 0;
                giftBefore = long.MaxValue; giftMore.Enabled = false;
            }
            manage.Enabled = true;
            // Owner management is offered only when the snapshot has no policy; Manage makes the
            // same check.
            manage.Visible = Data.Object(desk, "policy") == null;
            manage.Text = store.Management == "" ? "业主管理" : "退出管理";
            // The idea count is queried at most every 45 seconds and only when the shop's trial
            // value is 0. A failed query resets the label, but the 45-second wait still applies.
            if (DateTime.UtcNow >= nextIdeas && Data.Num(shop, "trial") == 0) {
                nextIdeas = DateTime.UtcNow.AddSeconds(45);
                try {
                    var count = Data.Num((Dictionary<string, object>)await Api("idea-desk", new { op = "notice" }), "count");
                    ideas.Text = "游戏创意" + (count > 0 ? " · 待处理 " + count : "");
                } catch { ideas.Text = "游戏创意"; }
            }
            // Each tab follows its policy key; the owner page requires the admin flag.
            VisiblePage(tabs, orders, Allowed("charge"));
            VisiblePage(tabs, seats, Allowed("seats"));
            VisiblePage(tabs, journal, Allowed("journal"));
            VisiblePage(tabs, owner, Data.Str(desk, "admin") == "True");
            // The queue keeps only active orders: undelivered ones, plus those in pending,
            // submitted or review status.
            Fill(queue, Data.Rows(desk["orders"]).Where(OrderActive), OrderRow);
            // Counts only pending orders among the rows shown and sums their cents: two rows of
            // 1500 and 250 give "2 笔 ¥ 17.50".
            var waiting = queue.Items.Cast<ListViewItem>().Select(i => (Dictionary<string, object>)i.Tag).Where(OrderWaiting).ToList();
            pending.Text = "待办理  " + waiting.Count + " 笔     ¥ " + Money(waiting.Sum(OrderAmount));
            Fill(machines, Data.Rows(desk["seats"]), r => new[] { Data.Str(r, "seat"), Data.Str(r, "nickname"), Data.Str(r, "member") });
            // Runs only after a fresh connect. The note flags a connection that has no visible
            // tabs, and the journal is re-queried if it is the open page.
            if (reconnected) {
                Note("已连接 " + store.Address + (tabs.TabCount == 0 ? "  ·  当前工作台未开通收银权限" : ""));
                if (tabs.SelectedTab == journal) await Journal(false);
            }
            // refresh=true keeps the current reward filter and page and skips redrawing when the
            // rows are unchanged.
            if (tabs.SelectedTab == gifts) await GiftList(false, true);
        }

        /// <summary>
        /// A product of exactly three '/'-separated parts with one of the two retry labels in the
        /// middle is a retry order. For those, the member cell prefers the card and appends the
        /// player, the item cell shows gameTitle or the first part, and the purpose cell shows the
        /// middle part. Example: product "G/继续游戏/x", no card, member "m1", player "p" gives "m1 ·
        /// p", gameTitle or "G", and "继续游戏".
        /// </summary>
        string[] OrderRow(Dictionary<string, object> r) {
            var parts = Data.Str(r, "product").Split('/');
            var retry = parts.Length == 3 && (parts[1] == "重试当前关卡" || parts[1] == "继续游戏");
            var member = retry && Data.Str(r, "card") != "" ? Data.Str(r, "card") : Data.Str(r, "member");
            if (retry && Data.Str(r, "player") != "") member += " · " + Data.Str(r, "player");
            return new[] {
                Data.Str(r, "seat"), Data.Str(r, "nickname"), member, Money(Data.Num(r, "amount")),
                Data.Str(r, "undelivered") == "1" ? "已扣未放行" : State(Data.Str(r, "status")),
                retry ? (Data.Str(r, "gameTitle") != "" ? Data.Str(r, "gameTitle") : parts[0]) : Data.Str(r, "product"),
                Data.Str(r, "paymentCode"), retry ? parts[1] : "", Stamp(r), Data.Str(r, "id")
            };
        }

        string[] JournalRow(Dictionary<string, object> r) {
            return OrderRow(r).Concat(new[] { Method(r), Data.Str(r, "receipt"), Data.Str(r, "refundReceipt") }).ToArray();
        }

        /// <summary>
        /// Rebuilds a grid from rows, keeping each row as the item's Tag. A single selected item is
        /// remembered by its Name key and selected again after the rebuild. Rows get alternating
        /// backgrounds and coloured money and status cells, and the empty message is chosen from
        /// the owning page's text.
        /// </summary>
        static void Fill(ListView list, IEnumerable<Dictionary<string, object>> rows, Func<Dictionary<string, object>, string[]> values) {
            // Only a single selection is kept; with none or several, nothing is reselected.
            var selected = list.SelectedIndices.Count == 1 ? list.SelectedItems[0].Name : "";
            list.BeginUpdate();
            try {
                list.Items.Clear();
                foreach (var row in rows) {
                    // The key joins the row's id, seat and seq values, so the same order, seat or
                    // reward keeps the same Name across refreshes.
                    var item = new ListViewItem(values(row)) { Tag = row, Name = Data.Str(row, "id") + Data.Str(row, "seat") + Data.Str(row, "seq") };
                    item.UseItemStyleForSubItems = false;
                    for (var i = 0; i < item.SubItems.Count; i++) {
                        var cell = item.SubItems[i];
                        // Items.Count before the Add is this row's index, so even rows are white
                        // and odd rows tinted.
                        cell.BackColor = list.Items.Count % 2 == 0 ? Color.White : Color.FromArgb(248, 251, 252);
                        var column = list.Columns[i].Text;
                        if (column == "金额（元）" || column == "网费（元）" || column == "兑换码") cell.ForeColor = DeskStyle.Teal;
                        // Status cells use red for the two states needing checks, amber for
                        // awaiting confirmation, and teal otherwise; the text compared is the
                        // display text produced by the row builder.
                        if (column == "状态") cell.ForeColor = cell.Text == "待核实" || cell.Text == "已扣未放行" ? Color.Firebrick : cell.Text == "等候确认" ? Color.FromArgb(163, 91, 9) : DeskStyle.Teal;
                    }
                    list.Items.Add(item);
                    if (item.Name == selected) item.Selected = true;
                }
                // list.Parent is the tab page Configure added the grid to, so its Text picks the
                // empty-state message.
                var grid = list as DeskGrid;
                if (grid != null) {
                    grid.ShowEmpty(list.Parent.Text == "确认扣费" ? "暂无待处理订单\n\n收到玩家的扣费申请后，订单会自动出现在这里。" :
                        list.Parent.Text == "机位" ? "暂无在线机位" : list.Parent.Text == "待确认奖励" ? "暂无符合条件的奖励" : "未查到符合条件的订单");
                }
                // When nothing was selected before and exactly one row exists, it is selected,
                // which raises SelectedIndexChanged so the order toolbar updates for it.
                if (selected == "" && list.Items.Count == 1) list.Items[0].Selected = true;
            } finally {
                list.EndUpdate();
            }
        }

        /// <summary>
        /// Matches either retry label between slashes anywhere in the product. This test is
        /// separate from OrderRow's exact three-part split.
        /// </summary>
        static bool Retry(Dictionary<string, object> row) { return Data.Str(row, "product").Contains("/重试当前关卡/") || Data.Str(row, "product").Contains("/继续游戏/"); }
        static bool OrderActive(Dictionary<string, object> row) {
            return Data.Str(row, "undelivered") == "1" || new[] { "pending", "submitted", "review" }.Contains(Data.Str(row, "status"));
        }
        static bool OrderWaiting(Dictionary<string, object> row) { return Data.Str(row, "status") == "pending"; }
        static long OrderAmount(Dictionary<string, object> row) { return Data.Num(row, "amount"); }
        /// <summary>
        /// Throws a staff-facing message unless exactly one row is selected; Work shows it in the
        /// status line.
        /// </summary>
        static Dictionary<string, object> Selected(ListView list) { if (list.SelectedItems.Count != 1) throw new Exception("请先选择一条记录。"); return (Dictionary<string, object>)list.SelectedItems[0].Tag; }

        /// <summary>
        /// Modal dialog with one text box per name, prefilled from defaults, which must have the
        /// same length when given. It returns the texts in the same order, trimmed unless secret,
        /// or null on cancel. With no names it returns an empty array on OK. It is static, so it
        /// takes its owner window and font from Application.OpenForms[0].
        /// </summary>
        static string[] Fields(string title, string hint, string[] names, string[] defaults = null, bool secret = false) {
            using (var f = new Form { Text = title, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Font = Application.OpenForms[0].Font }) {
                var panel = new TableLayoutPanel { Padding = new Padding(16), AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill }; f.Controls.Add(panel);
                var label = new Label { Text = hint, UseMnemonic = false, MaximumSize = new Size(440, 0), AutoSize = true, Margin = new Padding(3, 2, 3, 12) }; panel.Controls.Add(label, 0, 0); panel.SetColumnSpan(label, 2);
                var boxes = new List<TextBox>();
                for (var i = 0; i < names.Length; i++) { var box = new TextBox { Width = 230, MaxLength = 128, UseSystemPasswordChar = secret, Text = defaults == null ? "" : defaults[i] }; panel.Controls.Add(Caption(names[i]), 0, i + 1); panel.Controls.Add(box, 1, i + 1); boxes.Add(box); }
                var actions = Bar(); Button ok = new Button { Text = "确认", DialogResult = DialogResult.OK }, cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel };
                f.BackColor = Color.White; f.ForeColor = DeskStyle.Ink; ok.Height = cancel.Height = 32;
                DeskStyle.Action(ok, false, true); DeskStyle.Action(cancel, false); actions.Controls.Add(ok); actions.Controls.Add(cancel); panel.Controls.Add(actions, 1, names.Length + 1);
                f.AcceptButton = ok; f.CancelButton = cancel;
                return f.ShowDialog(Application.OpenForms[0]) == DialogResult.OK ? boxes.Select(x => secret ? x.Text : x.Text.Trim()).ToArray() : null;
            }
        }

        static string Member(Dictionary<string, object> row) {
            return (Data.Str(row, "nickname") == "" ? "" : "昵称 " + Data.Str(row, "nickname") + "　") + "会员 " + Data.Str(row, "member");
        }

        /// <summary>
        /// An order counts as cash only when its product starts with the cash prefix; every other
        /// order gets the other method label.
        /// </summary>
        static string Method(Dictionary<string, object> row) {
            if (Data.Str(row, "product").StartsWith("AI互动·现金/")) return "现金";
            return "网费";
        }

        /// <summary>
        /// Multi-line order description shared by the checkout dialog, the order action
        /// confirmations and the history box. Retry orders show game, code, label and player;
        /// receipt lines appear only when a receipt exists.
        /// </summary>
        static string OrderInfo(Dictionary<string, object> row) {
            var product = Retry(row)
                ? Data.Str(row, "gameTitle") + "　兑换码 " + Data.Str(row, "paymentCode") + "\n" + Data.Str(row, "product").Split('/')[1] + "　玩家 " + Data.Str(row, "player")
                : Data.Str(row, "product");
            var receipts = (Data.Str(row, "receipt") == "" ? "" : "\n收款流水 " + Data.Str(row, "receipt")) +
                (Data.Str(row, "refundReceipt") == "" ? "" : "\n退款流水 " + Data.Str(row, "refundReceipt"));
            return "机位 " + Data.Str(row, "seat") + "　" + Member(row) + "\n" + product + "　" + Method(row) + " " + Money(Data.Num(row, "amount")) + " 元\n订单 " + Data.Str(row, "id") + receipts;
        }

        /// <summary>
        /// Runs a two-stage checkout in one dialog. A pending order is first submitted (stage one);
        /// a submitted or review order goes straight to confirming payment (stage two). The dialog
        /// stays open across stages, and after it closes the desk is refreshed and the outcome
        /// noted.
        /// </summary>
        async Task CheckoutOrder() {
            var row = Selected(queue);
            var pending = Data.Str(row, "status") == "pending";
            var cash = Data.Str(row, "product").StartsWith("AI互动·现金/");
            // Undelivered orders are refused here, although their status may still look open.
            if (Data.Str(row, "undelivered") == "1") throw new Exception("本单已扣费，原局已结束。请核实原流水并联系业主处理退款。");
            if (!pending && Data.Str(row, "status") != "submitted" && Data.Str(row, "status") != "review") throw new Exception("该订单已处理。");
            // working blocks double clicks and closing while a call runs; finished is set only
            // after the paid call succeeds.
            var working = false; var finished = false;
            var receipt = "";
            using (var f = new Form { Text = "办理扣费", Font = Font, StartPosition = FormStartPosition.CenterParent,
                AutoScaleMode = AutoScaleMode.Dpi, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false,
                MaximizeBox = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink }) {
                var panel = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(18), Dock = DockStyle.Fill };
                f.Controls.Add(panel);
                var info = new Label { AutoSize = true, MaximumSize = new Size(480, 0), Text = OrderInfo(row), UseMnemonic = false };
                var hint = new Label { AutoSize = true, MaximumSize = new Size(480, 0), Margin = new Padding(3, 14, 3, 8),
                    ForeColor = Color.FromArgb(39, 86, 130), UseMnemonic = false };
                var field = Caption("");
                var input = new TextBox { Width = 400, MaxLength = 96 };
                var error = new Label { AutoSize = true, MaximumSize = new Size(480, 0), ForeColor = Color.Firebrick, UseMnemonic = false };
                var actions = Bar();
                var ok = new Button { AutoSize = true, BackColor = Color.FromArgb(72, 68, 177), ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat, Padding = new Padding(9, 3, 9, 3) };
                var cancel = new Button { Text = "关闭", AutoSize = true, DialogResult = DialogResult.Cancel,
                    Padding = new Padding(6, 3, 6, 3) };
                f.BackColor = Color.White; f.ForeColor = DeskStyle.Ink; info.Padding = new Padding(12);
                info.BackColor = DeskStyle.Pale; info.ForeColor = DeskStyle.Teal;
                DeskStyle.Action(ok, false, true); DeskStyle.Action(cancel, false);
                actions.Controls.Add(ok); actions.Controls.Add(cancel);
                actions.Controls.Add(FeatureHelp.Button("办理扣费", "实际扣款成功后点“确认已收款”，本店系统自动生成收银交易流水号并放行。现金收款需填现金流水。关闭窗口保留订单进度，重新打开请先查原交易，避免重复扣款。"));
                panel.Controls.Add(info); panel.Controls.Add(hint); panel.Controls.Add(field);
                panel.Controls.Add(input);
                panel.Controls.Add(error); panel.Controls.Add(actions);
                f.CancelButton = cancel;
                // Cancels any close, including Escape and the title-bar button, while a store call
                // is in progress.
                f.FormClosing += (_, e) => { if (working) e.Cancel = true; };
                Action<bool> display = started => {
                    // Stage one asks for the paying member ID only on retry orders; stage two asks
                    // for a receipt number only on cash orders.
                    var needsReference = pending ? Retry(row) : cash;
                    field.Visible = input.Visible = needsReference;
                    field.Text = pending ? "付款会员标识" : "现金收款流水号";
                    input.Clear();
                    hint.Text = (cash ? "仅收现金，请勿扣网费。\n" : "") +
                        (pending ? "请先核对本人、机位、金额和付款方式。开始办理后再收款。" :
                        (Data.Str(row, "card") == "" ? "" : "付款卡 " + Data.Str(row, "card") + "\n") +
                        (started ? (cash ? "请收取现金。" : "请在本店计费系统扣款。") : "请先核对原交易，切勿重复收款。") +
                        (cash ? "实际收款后填写流水。" : "\n实际扣款成功后再确认，系统将自动生成收银交易流水号。") + "结果不明时请关闭窗口，转入待核实。");
                    ok.Text = pending ? "开始办理" : "确认已收款";
                };
                display(false);
                ok.Click += async (_, __) => {
                    if (working) return;
                    var value = input.Text.Trim();
                    // A shown but empty field blocks the call and names the missing field.
                    if (input.Visible && value == "") { error.Text = "请填写" + field.Text + "。"; input.Focus(); return; }
                    working = true; ok.Enabled = cancel.Enabled = input.Enabled = false; error.Text = "";
                    try {
                        if (pending) {
                            // On non-retry orders the input is hidden and was cleared by display,
                            // so card is sent as an empty string.
                            await Api("action", new { id = Data.Str(row, "id"), action = "submit", card = value });
                            // Moves to stage two in place: the local pending flag flips, and the
                            // cached row gets the card so the new hint can show it.
                            pending = false; row["card"] = value; display(true);
                        } else {
                            var body = new Dictionary<string, object> { { "id", Data.Str(row, "id") }, { "action", "paid" } };
                            // Only cash payments send the receipt number; for other payments the
                            // store's reply supplies the receipt shown in the final note.
                            if (cash) body["detail"] = value;
                            var result = (Dictionary<string, object>)await Api("action", body);
                            receipt = Data.Str(result, "receipt");
                            finished = true;
                        }
                    } catch (Exception ex) { error.Text = ex.Message + " 请先核实原单，勿重复扣款。"; }
                    finally { working = false; ok.Enabled = cancel.Enabled = input.Enabled = true; }
                    // working was cleared in finally, so the FormClosing guard lets this close
                    // through.
                    if (finished) { f.Close(); } else if (input.Visible) { input.Focus(); }
                };
                f.ShowDialog(this);
            }
            // The desk is refreshed however the dialog closed. The final note reports the receipt
            // on success, or a reminder when the order had already left pending but was not
            // confirmed.
            await RefreshDesk();
            if (finished) Note("已确认" + Method(row) + "收款 " + Money(Data.Num(row, "amount")) + " 元　流水 " + receipt + "　订单 " + Data.Str(row, "id"));
            else if (!pending) Note("订单尚未完成，请从“办理扣费”继续核实原流水。");
        }

        /// <summary>
        /// Registers a reject, failed, review or refund result after a confirmation dialog. Refund
        /// needs paid status and owner management; reject needs pending; review needs submitted;
        /// failed needs submitted or review. Reject asks for no text, refund for the refund
        /// receipt, and the others for a reason, which must not be empty.
        /// </summary>
        async Task OrderAction(ListView list, string action, string label) {
            var row = Selected(list); var status = Data.Str(row, "status");
            if (action == "refund" && store.Management == "") throw new Exception("登记退款需要先进入业主管理。");
            var allowed = action == "refund" ? status == "paid" : action == "reject" ? status == "pending" : action == "review" ? status == "submitted" : status == "submitted" || status == "review";
            if (!allowed) throw new Exception("当前订单状态无法办理“" + label + "”。");
            var prompt = action == "refund" ? "退款流水号" : action == "reject" ? "" : "核对依据";
            var details = OrderInfo(row) + "\n" + (action == "refund" ? "请核对已原路退回款项。" :
                action == "failed" ? "请核实本单确实未扣款。" : "请核对原单后确认。");
            var v = Fields(label, details, prompt == "" ? new string[0] : new[] { prompt });
            if (v == null) return;
            if (prompt != "" && v[0] == "") throw new Exception("请填写" + prompt + "。");
            await Api("action", new { id = Data.Str(row, "id"), action, detail = prompt == "" ? "" : v[0] });
            // Orders acted on from the journal re-run its search, so the changed status shows
            // there as well as in the queue.
            await RefreshDesk(); if (list == records) await Journal(false);
            Note("已登记 · " + label);
        }

        /// <summary>
        /// Loads one page of up to 100 reward records. With refresh set it reuses the last filter
        /// and page. Otherwise it reads the search box, where a status label such as "已发放" becomes
        /// "issued". A next-page request uses the last row's seq only when the filter is unchanged
        /// and a cursor exists; anything else starts from the newest page.
        /// </summary>
        async Task GiftList(bool more, bool refresh = false) {
            string filter = refresh ? giftFilter : giftSearch.Text.Trim();
            foreach (var pair in giftStates) if (pair.Value == filter) filter = pair.Key;
            long before = refresh ? giftBefore : more && giftCursor > 0 && filter == giftFilter ? giftCursor : long.MaxValue;
            var rows = Data.Rows(await Api("awards", new { search = filter, before })).ToArray();
            // If the form closed or the reward page was hidden during the call, the result is
            // dropped and paging state stays as it was.
            if (IsDisposed || !tabs.TabPages.Contains(gifts)) return;
            // A full page of exactly 100 rows is taken to mean more may follow, so the next-page
            // button is enabled only then.
            giftBefore = before; giftFilter = filter; giftMore.Enabled = rows.Length == 100;
            giftCursor = rows.Length == 0 ? 0 : Data.Num(rows.Last(), "seq");
            var snapshot = Data.Serialize(rows);
            // An identical refresh result leaves the grid untouched, so selection and scrolling
            // are not disturbed by the timer.
            if (refresh && giftSnapshot == snapshot) return;
            giftSnapshot = snapshot;
            Fill(giftRows, rows, r => new[] { giftStates[Data.Str(r, "status")], Data.Str(r, "nickname"), Data.Str(r, "player"), Data.Str(r, "title"), Epoch.AddSeconds(Data.Num(r, "period")).AddHours(8).ToString("yyyy-MM-dd"), Data.Str(r, "game"), Data.Str(r, "reason"), Money(Data.Num(r, "cents")), Stamp(r), Data.Str(r, "id"), Data.Str(r, "revision"), Data.Str(r, "receipt"), Data.Str(r, "card") });
            // The page note is written only while the reward tab is open, so background refreshes
            // do not overwrite other status text.
            if (tabs.SelectedTab == gifts) Note(rows.Length == 0 ? "当前查询没有奖励记录，请核对筛选条件。" : "本页 " + rows.Length + " 条 · 核对本人记录号后办理，活动赠送与充值本金分账");
        }

        /// <summary>
        /// Sends one reward operation for the selected row after a confirmation dialog. "take" asks
        /// for the member ID, "issued" for the gift receipt, "approve" for nothing, and the rest
        /// for a reason. The same text goes out as both detail and card, and the list then reloads
        /// from the search box's current text.
        /// </summary>
        async Task GiftAction(string name, string op) {
            var row = Selected(giftRows);
            var member = Data.Str(row, "title") + " · " + Data.Str(row, "nickname") + " · " +
                Data.Str(row, "player") + " · " + Data.Str(row, "reason") + "\n记录号 " + Data.Str(row, "id") +
                "\n活动赠送 " + Money(Data.Num(row, "cents")) + " 元网费，仅限本店本人使用。";
            if (op == "take") member += "\n领单成功后，再到会员系统人工赠送。";
            if (op == "correct") member += "\n核实未发放后才能将待核实记录退回待发放。已发放记录只追加更正说明。";
            var promptName = op == "take" ? "核对会员标识" : op == "issued" ? "实际赠送流水" : op == "approve" ? "" : "核实依据或原因";
            var values = Fields(name, member, promptName == "" ? new string[0] : new[] { promptName });
            if (values == null) return;
            var value = promptName == "" ? "" : values[0];
            await Api("award-action", new { id = Data.Str(row, "id"), action = op, detail = value, card = value });
            await GiftList(false);
        }

        /// <summary>
        /// Checkout sends only the seat with an empty member. Assign requires a non-empty verified
        /// member ID.
        /// </summary>
        async Task SeatAction(bool checkout) {
            var row = Selected(machines); var seat = Data.Str(row, "seat");
            var values = Fields(checkout ? "登记下机" : "核验会员", "机位 " + seat + "　" + Member(row), checkout ? new string[0] : new[] { "已核对的会员标识" });
            if (values == null) return;
            if (!checkout && values[0] == "") throw new Exception("请填写会员标识。");
            await Api(checkout ? "checkout" : "assign", new { seat, member = checkout ? "" : values[0] });
            await RefreshDesk(); Note("机位 " + seat + " 已更新");
        }

        async Task History(ListView list) {
            // Requires journal permission even when opened from the order queue, since history
            // belongs to the journal feature.
            if (!Allowed("journal")) throw new Exception("当前收银台没有日志查询权限。");
            var row = Selected(list); var id = Data.Str(row, "id");
            var rows = Data.Rows(await Api("history", new { id }));
            // Shows the order summary followed by one block per history entry, each with time,
            // state text, actor and detail; the order id is the title.
            MessageBox.Show(this, OrderInfo(row) + "\n\n" + string.Join("\n\n", rows.Select(HistoryLine)), id, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
        string State(string key) { return states.ContainsKey(key) ? states[key] : key; }
        /// <summary>
        /// History entries read "state" rather than "status", but they map through the same order
        /// status table.
        /// </summary>
        string HistoryLine(Dictionary<string, object> r) { return Stamp(r) + "　" + State(Data.Str(r, "state")) + "　" + Data.Str(r, "actor") + "\n" + Data.Str(r, "detail"); }

        /// <summary>
        /// A first-page search builds logQuery from the controls and resets the cursor. A next page
        /// reuses logQuery with the stored cursor. The grid is replaced by each page, and the
        /// next-page button is enabled only after a full page of 100 rows.
        /// </summary>
        async Task Journal(bool more) {
            if (!more) {
                logQuery = new Dictionary<string, object> { { "q", search.Text.Trim() }, { "state", filterKeys[filter.SelectedIndex] }, { "from", Seconds(logFrom.Value) }, { "until", Seconds(logTo.Value) } };
                logCursor = long.MaxValue;
            }
            // No search has run yet, so there is nothing to page through.
            if (logQuery == null) return;
            // For example, a range from 10:00 to 10:00 gives equal seconds and is rejected before
            // any call.
            if ((long)logQuery["until"] <= (long)logQuery["from"]) throw new Exception("结束时间必须晚于开始时间。");
            logQuery["before"] = logCursor;
            var rows = Data.Rows(await Api("journal", logQuery)).ToList();
            Fill(records, rows, JournalRow);
            logMore.Enabled = rows.Count == 100;
            // The journal pages by each row's "cursor" value, not by seq; an empty page leaves the
            // old cursor in place.
            if (rows.Count > 0) logCursor = Data.Num(rows.Last(), "cursor");
            Note("查询到 " + rows.Count + " 笔订单");
        }

        /// <summary>
        /// Toggles owner management. Locking clears the summary text and the management value.
        /// Unlocking stores the value returned by the store, refreshes, opens the owner tab and
        /// loads the summary; the tab switch itself loads nothing because busy is set.
        /// </summary>
        async Task Manage() {
            if (Data.Object(desk, "policy") != null) return;
            if (store.Management != "") { await Api("lock", new Dictionary<string, object>()); store.Management = ""; summary.Text = ""; await RefreshDesk(); return; }
            var values = Fields("业主管理", "输入本店管理员密码。", new[] { "密码" }, null, true);
            if (values == null) return;
            var unlocked = (Dictionary<string, object>)await Api("unlock", new { password = values[0] }); store.Management = Data.Str(unlocked, "management");
            await RefreshDesk(); tabs.SelectedTab = owner; await Summary();
        }

        async Task Summary() {
            var s = (Dictionary<string, object>)await Api("summary", new Dictionary<string, object>());
            var lines = new List<string> { "累计订单　" + Data.Str(s, "orders") + " 笔", "已收净额　" + Money(Data.Num(s, "net")) + " 元", "办理中或待核实　" + Data.Str(s, "uncertain") + " 笔" };
            // The usage buttons follow the store's usageEnabled flag each time the summary loads.
            usage.Visible = closeUsage.Visible = Convert.ToBoolean(s["usageEnabled"]);
            // Each bill, invoice, usage row and usage close becomes one text line below the three
            // totals; the sent flags decide the sync wording.
            foreach (var b in Data.Rows(s["bills"])) lines.Add(Data.Str(b, "starts") + " 至 " + Data.Str(b, "ends") + "　合同应收 " + Money(Data.Num(b, "due")) + " 元");
            foreach (var inv in Data.Rows(s["invoices"])) lines.Add(Data.Str(inv, "cutoff") + "　账单 " + Data.Str(inv, "id") + "　应收 " + Money(Data.Num(inv, "amount")) + " 元　实收 " + Money(Data.Num(inv, "received")) + " 元");
            foreach (var u in Data.Rows(s["usageRows"])) lines.Add("网耗流水 " + Data.Str(u, "reference") + "　" + (Data.Num(u, "sent") != 0 ? "已同步" : "等待同步"));
            foreach (var close in Data.Rows(s["usageCloses"])) lines.Add("截止 " + Data.Str(close, "cutoff") + "　" + (Data.Num(close, "sent") != 0 ? "已核对" : "等待同步"));
            summary.Lines = lines.ToArray();
        }

        /// <summary>
        /// All amounts are converted to cents before sending, and the three optional fields are
        /// included only when filled in.
        /// </summary>
        async Task Usage() {
            var v = Fields("登记网耗", "使用门店计费系统的原始流水。冲回时填负数及原流水号。", new[] { "流水号", "日期", "来源金额（元）", "归属网耗（元）", "原流水号（可留空）", "订单号（可留空）", "上机会话（可留空）" }, new[] { "", DateTime.Today.ToString("yyyy-MM-dd"), "", "", "", "", "" });
            if (v == null) return;
            var body = new Dictionary<string, object> { { "reference", v[0] }, { "date", v[1] }, { "sourceCents", Cents(v[2]) }, { "cents", Cents(v[3]) } };
            var keys = new[] { "original", "orderId", "sessionRef" };
            for (var i = 0; i < keys.Length; i++) if (v[4 + i] != "") body[keys[i]] = v[4 + i];
            await Api("usage", body); await Summary(); Note("网耗流水已登记。");
        }

        /// <summary>
        /// Accepts a decimal with at most two places, parsed in the current culture, and returns
        /// cents: "12.5" gives 1250, "-3.25" gives -325, and "1.005" is rejected.
        /// </summary>
        static long Cents(string value) {
            decimal n;
            if (!decimal.TryParse(value, out n) || decimal.Round(n, 2) != n) throw new Exception("金额须为数字，最多两位小数。");
            return decimal.ToInt64(n * 100M);
        }

        async Task Settings() {
            var v = Fields("游戏设置", "无活动时免费游玩。付费重试或继续请在业主后台的活动中设置。", new[] { "版本", "上架（1 或 0）" }, new[] { Data.Str(shop, "version"), Data.Str(shop, "listed") });
            if (v == null) return;
            // listed is parsed with int.Parse, so non-numeric input throws FormatException and
            // Work shows its message; any integer is sent as typed.
            await Api("settings", new { version = v[0], listed = int.Parse(v[1]) }); await RefreshDesk(); Note("游戏设置已保存。");
        }
    }
}
