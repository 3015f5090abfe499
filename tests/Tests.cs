/*
 * One test a job of the cashier desk, run in this order against the shared store stand-in, then
 * the rules those jobs rest on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelvoNex.Cashier;
using static Harness;

/// <summary>
/// Drives the cashier desk, the player idea window, the connect dialog and the command-line modes
/// end to end. Each public static method is one scenario, and Harness runs them in declaration
/// order against the single shared store process, so later tests rely on state that earlier ones
/// leave behind: orders confirmed or rejected, cashier numbers paired, an idea submitted. The
/// private helpers read forms through Harness.Get by field name, wait on the desk's busy flag, and
/// find grid rows by the row dictionary stored in each item's Tag. A dialog that a click opens is
/// answered by a handler queued with Answer just before that click.
/// </summary>
static class Tests
{
    /// <summary>
    /// Reads the desk's private status label, which the assertions below treat as the outcome of
    /// the last action.
    /// </summary>
    static string Status(Form desk) { return Get<Label>(desk, "status").Text; }
    /// <summary>
    /// Polls the private busy flag through Until, which pumps messages meanwhile. Background work
    /// started by a click can then finish and write back before anything is asserted; it throws
    /// after Until's default of 20 seconds.
    /// </summary>
    static void Idle(Form desk) { Until(() => !Get<bool>(desk, "busy"), "desk idle"); }
    static ListView Grid(Form desk, string name) { return Get<ListView>(desk, name); }
    /// <summary>
    /// Each grid item carries its store row as a dictionary in Tag; the cast throws if an item
    /// holds anything else.
    /// </summary>
    static Dictionary<string, object> Row(ListViewItem item) { return (Dictionary<string, object>)item.Tag; }
    /// <summary>
    /// Selects the single row whose id followed by its seat equals key. A seat row with no id
    /// matches on the seat alone, such as "A02", and an order row matches on order id plus seat.
    /// </summary>
    static void Select(ListView grid, string key)
    {
        // Clears every selection first, so that only the wanted row ends up selected.
        foreach (ListViewItem item in grid.Items) item.Selected = false;
        // First throws InvalidOperationException when no row matches, which fails the test at the
        // lookup itself.
        grid.Items.Cast<ListViewItem>().First(i => Data.Str(Row(i), "id") + Data.Str(Row(i), "seat") == key).Selected = true;
    }
    /// <summary>
    /// Builds and shows a desk, then waits until it is usable, so each test starts from a loaded
    /// snapshot.
    /// </summary>
    static Desk OpenDesk(StoreConnection connection)
    {
        var desk = new Desk(connection); desk.Show();
        // The connection label only starts with the bullet mark once the desk has connected; the
        // following Idle then waits out the first refresh.
        Until(() => Get<Label>(desk, "connection").Text.StartsWith("●"), "desk connected"); Idle(desk);
        return desk;
    }
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, as Data.Hex produces it. Pairing sends this keyhash
    /// rather than the token itself.
    /// </summary>
    static string Hash(string text) { using (var sha = SHA256.Create()) return Data.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text))); }
    /// <summary>
    /// Throws InvalidCastException if the file's top-level JSON value is not an object.
    /// </summary>
    static Dictionary<string, object> Profile(string path) { return (Dictionary<string, object>)Data.Parse(File.ReadAllText(path)); }
    /// <summary>
    /// Calls the non-public Program.Main in this process. The args array is wrapped in object[] so
    /// that it is passed as Main's single parameter; any exception arrives wrapped in
    /// TargetInvocationException.
    /// </summary>
    static int RunMain(params string[] args) { return (int)typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args }); }

    /// <summary>Pairs a cashier number through Transport as the connect dialog does; returns its profile.</summary>
    static Dictionary<string, object> Pair(int number)
    {
        // Two GUIDs in "N" form give a 64-character hex token. The profile tests show that a
        // 3-character token is refused.
        string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"), hash = Hash(token);
        var uri = new Uri("https://127.0.0.1:" + Shop.Https + "/");
        using (var transport = new Transport())
        {
            // With an empty pin Transport accepts any certificate. This first call only files the
            // request, which the store then reports and holds until an operator command.
            transport.Call(uri, "", "cashier-pair", "", "", "", new { number, keyhash = hash });
            // The number is printed with two digits, so 4 appears as "04"; Line also drops every
            // earlier store line.
            Shop.Line("收银台 " + number.ToString("00") + " 申请接入");
            Shop.Say("allow " + number); Shop.Line("已允许收银台 " + number.ToString("00"));
            // The repeated call is pinned to the store's certificate and carries the same number
            // and keyhash, which is how the store recognises the allowed request.
            var reply = (Dictionary<string, object>)transport.Call(uri, Shop.Pin, "cashier-pair", "", "", "", new { number, keyhash = hash });
            Equal("allowed", Data.Str(reply, "state"), "pairing state");
        }
        // Has the fields a connected cashier keeps. The store code must match the store's own, or
        // Connect fails with the identity mismatch shown further down.
        return new Dictionary<string, object> { { "address", "127.0.0.1:" + Shop.Https }, { "hosts", new object[] { "127.0.0.1" } }, { "port", Shop.Https },
            { "pin", Shop.Pin }, { "store", "WX-0571-018" }, { "token", token }, { "number", number } };
    }

    // ---- job 6: refresh of the desk snapshot
    public static void DeskShowsSnapshotTabsAndGrids()
    {
        // Shop.Profile is the local profile path that the store printed at startup.
        var desk = OpenDesk(StoreConnection.Load(Shop.Profile));
        Equal("旺一旺电竞馆 · 西湖店", Get<Label>(desk, "title").Text, "title");
        var pages = Get<TabControl>(desk, "tabs").TabPages.Cast<TabPage>().Select(p => p.Text).ToList();
        // The owner tab must be missing until the owner password has been entered.
        True(pages.Contains("确认扣费") && pages.Contains("机位") && pages.Contains("日志查询") && pages.Contains("待确认奖励") && !pages.Contains("业主管理"), "tabs " + string.Join(",", pages));
        Equal(2, Grid(desk, "queue").Items.Count, "active orders");
        // Two active orders whose amounts add up to 17.50.
        Equal("待办理  2 笔     ¥ 17.50", Get<Label>(desk, "pending").Text, "pending label");
        Equal(3, Grid(desk, "machines").Items.Count, "seats");
        // With rows present, the grid's empty-message label has to stay hidden.
        True(!Get<Label>(Grid(desk, "queue"), "empty").Visible, "no empty text over rows");
    }

    // ---- job 7: two-stage checkout, order actions and history
    public static void CheckoutSubmitsThenConfirmsPayment()
    {
        var desk = OpenDesk(StoreConnection.Load(Shop.Profile));
        // The first seeded order, at seat A01.
        Select(Grid(desk, "queue"), "D20261224001A01");
        // Counts the dialog's two phases, since the same handler is called on every timer tick.
        int stage = 0;
        // Returning false keeps the handler at the head of the queue, and Harness keeps the same
        // dialog as current, so the handler sees the dialog again after its button has changed.
        Answer(form =>
        {
            var ok = All<Button>(form).First(b => b.Text == "开始办理" || b.Text == "确认已收款");
            // First phase: enters the member id and presses the start button.
            if (stage == 0) { All<TextBox>(form).First().Text = "M10023"; ok.PerformClick(); stage = 1; return false; }
            // Waits while the store round trip is running, until the button has turned into the
            // enabled payment confirmation.
            if (ok.Text != "确认已收款" || !ok.Enabled) return false;
            ok.PerformClick(); return true;
        });
        Click(desk, "办理扣费"); Idle(desk);
        True(Status(desk).StartsWith("已确认网费收款 15.00 元　流水 SY") && Status(desk).EndsWith("订单 D20261224001"), Status(desk));
        // One order is left, and the next test rejects it.
        Equal(1, Grid(desk, "queue").Items.Count, "orders left");
    }

    public static void OrderRejectAndHistory()
    {
        var desk = OpenDesk(StoreConnection.Load(Shop.Profile));
        Select(Grid(desk, "queue"), "D20261224002B07");
        // Fill with no values presses OK and leaves the text boxes as they are.
        Answer(Fill());
        Click(desk, "拒绝"); Idle(desk);
        Equal("已登记 · 拒绝", Status(desk), "status");
        // Once the last row is gone, ShowEmpty makes the label visible over the grid.
        True(Grid(desk, "queue").Items.Count == 0 && Get<Label>(Grid(desk, "queue"), "empty").Visible, "queue empty with its text");
        Equal("暂无待处理订单\n\n收到玩家的扣费申请后，订单会自动出现在这里。", Get<Label>(Grid(desk, "queue"), "empty").Text, "empty text");
        // Selecting the journal page starts a query, and Idle waits for its rows.
        Get<TabControl>(desk, "tabs").SelectedTab = Get<TabPage>(desk, "journal"); Idle(desk);
        Select(Grid(desk, "records"), "D20261224002B07");
        string title = null, text = null;
        Answer(Read((t, x) => { title = t; text = x; }));
        // The page argument confines the button search to the journal page, because the same
        // caption may stand on more than one page.
        Click(desk, "明细", "journal"); Idle(desk);
        // Read takes the caption from Form.Text and the body from the message box's first
        // non-empty private string field that differs from the caption.
        Equal("D20261224002", title, "history title");
        True(text.Contains("等候确认") && text.Contains("已拒绝　本机收银台"), text);
    }

    // ---- job 8: seats
    public static void SeatAssignAndCheckout()
    {
        var desk = OpenDesk(StoreConnection.Load(Shop.Profile));
        var seats = Grid(desk, "machines");
        // A single string is Fill with one value: the first text box, then OK.
        Select(seats, "A02"); Answer("M20001");
        Click(desk, "核验会员 / 换机"); Idle(desk);
        Equal("机位 A02 已更新", Status(desk), "status");
        // SubItems[2] is the member column of the seat grid.
        Equal("M20001", seats.Items.Cast<ListViewItem>().First(i => i.Text == "A02").SubItems[2].Text, "member shown");
        Select(seats, "A02"); Answer(Fill());
        Click(desk, "登记下机"); Idle(desk);
        // Registering the checkout clears the member from the seat.
        Equal("", seats.Items.Cast<ListViewItem>().First(i => i.Text == "A02").SubItems[2].Text, "member cleared");
        Select(seats, "A02"); Answer("");
        Click(desk, "核验会员 / 换机"); Idle(desk);
        // An empty member id is refused with this status instead of an update.
        Equal("请填写会员标识。", Status(desk), "empty member refused");
    }

    // ---- job 9: journal search, paging and refund
    public static void JournalSearchPagingAndRefund()
    {
        // Connected by hand because the idea calls below go through this connection before any
        // desk exists.
        var connection = StoreConnection.Load(Shop.Profile); connection.Connect();
        // 101 more orders, placed by a bound player's quota purchases.
        var player = Player(connection);
        // Adds 101 orders of 500 each. Together with the three orders from earlier the journal
        // holds 104 rows, which gives a first page of 100 and a second page of 4.
        for (int i = 0; i < 101; i++) connection.Call("idea", new { op = "buy", session = player[0], binding = player[1], request = "r" + i, pack = "once", amount = 500, method = "cash", quota = 10 });
        var desk = OpenDesk(connection);
        Get<TabControl>(desk, "tabs").SelectedTab = Get<TabPage>(desk, "journal"); Idle(desk);
        var records = Grid(desk, "records");
        Equal(100, records.Items.Count, "first page");
        // Passes the page name so that only the journal page's next-page button is searched.
        Click(desk, "下一页", "journal"); Idle(desk);
        Equal(4, records.Items.Count, "second page");
        // A search by receipt number narrows the journal to one order.
        Get<TextBox>(desk, "search").Text = "SY20261223007"; Click(desk, "查询", "journal"); Idle(desk);
        Equal("查询到 1 笔订单", Status(desk), "search");
        Select(records, "D20261223007A02");
        Click(desk, "登记退款"); Idle(desk);
        // Without an owner session the refund is refused locally and sent nowhere.
        Equal("登记退款需要先进入业主管理。", Status(desk), "refund needs owner");
        // The owner button asks for the password in a dialog; the queued value answers it.
        Answer("owner-8866"); Click(desk, "业主管理"); Idle(desk);
        Get<TabControl>(desk, "tabs").SelectedTab = Get<TabPage>(desk, "journal"); Idle(desk);
        // Runs the query again after the owner login before the row is selected.
        Click(desk, "查询", "journal"); Idle(desk);
        Select(records, "D20261223007A02"); Answer("TK-0001");
        Click(desk, "登记退款"); Idle(desk);
        Equal("已登记 · 登记退款", Status(desk), "refund");
        // SubItems[4] is the status column; the refund triggers a new query, whose first row shows
        // the refund.
        Equal("已退款", records.Items[0].SubItems[4].Text, "journal re-run shows the refund");
    }

    /// <summary>
    /// Brings a player through the store's scan-to-sign-in flow and returns the session id and
    /// binding that the buy calls need.
    /// </summary>
    static string[] Player(StoreConnection connection)
    {
        // Opens a session; the store then reports that it is waiting for a scan.
        var start = (Dictionary<string, object>)connection.Call("idea-session", new { });
        Shop.Line("玩家等待扫码登录"); Shop.Say("bind"); Shop.Line("已登录");
        // The peek reads the same session after the bind, now carrying the binding.
        var session = (Dictionary<string, object>)connection.Call("idea-session", new { peek = true });
        return new[] { Data.Str(start, "session"), Data.Str(session, "binding") };
    }

    // ---- job 10: rewards
    public static void RewardReviewListAndActions()
    {
        var desk = OpenDesk(StoreConnection.Load(Shop.Profile));
        var rows = Grid(desk, "giftRows");
        // The reward review button asks for a code, then opens the gifts page and loads its rows.
        Answer("award-6688"); Click(desk, "奖励复核"); Idle(desk);
        Equal(Get<TabPage>(desk, "gifts"), Get<TabControl>(desk, "tabs").SelectedTab, "reward tab open");
        Equal(2, rows.Items.Count, "reward rows");
        // The search text is a status label, which the store matches to its status key.
        Get<TextBox>(desk, "giftSearch").Text = "待确认"; Click(desk, "查询", "gifts"); Idle(desk);
        Equal(1, rows.Items.Count, "status label searched by key");
        // A page shorter than the page size disables the next-page button.
        True(!Get<Button>(desk, "giftMore").Enabled, "no next page after a short page");
        Select(rows, "AW-202612-0001"); Answer(Fill());
        // Owner review opens a dialog that is confirmed as it stands.
        Click(desk, "业主复核"); Idle(desk);
        Get<TextBox>(desk, "giftSearch").Text = ""; Click(desk, "查询", "gifts"); Idle(desk);
        Select(rows, "AW-202612-0001"); Answer("M10023");
        Click(desk, "领取发放"); Idle(desk);
        // The row's first column now shows the in-progress state.
        Equal("发放中", rows.Items.Cast<ListViewItem>().First(i => Data.Str(Row(i), "id") == "AW-202612-0001").Text, "taken");
        Click(desk, "奖励复核"); Idle(desk);
        // A second press of the review button ends the session and clears the store's Management
        // token.
        Equal("", Get<StoreConnection>(desk, "store").Management, "locked");
    }

    // ---- job 11: owner pages
    public static void OwnerSummarySettingsBackupAndUsage()
    {
        var desk = OpenDesk(StoreConnection.Load(Shop.Profile));
        // A wrong password only sets the status; the owner tab stays hidden.
        Answer("wrong"); Click(desk, "业主管理"); Idle(desk);
        Equal("密码不正确。", Status(desk), "wrong password");
        Answer("owner-8866"); Click(desk, "业主管理"); Idle(desk);
        Equal(Get<TabPage>(desk, "owner"), Get<TabControl>(desk, "tabs").SelectedTab, "owner tab");
        var summary = Get<TextBox>(desk, "summary");
        True(summary.Text.Contains("累计订单") && summary.Text.Contains("2026-12-01 至 2026-12-31　合同应收 980.00 元"), summary.Text);
        // Fills the settings dialog's two boxes in order.
        Answer("2.5.0", "0"); Click(desk, "游戏设置"); Idle(desk);
        Equal("游戏设置已保存。", Status(desk), "settings");
        Click(desk, "备份数据库"); Idle(desk);
        // The status names the backup as a relative path with a backslash; the rest is the file
        // name inside the store's data folder.
        string file = Status(desk).Substring("门店备份已保存至 backups\\".Length);
        True(File.Exists(Path.Combine(Temp, "store", "backups", file)), Status(desk));
        // The usage dialog has seven boxes, and the last three are left empty.
        Answer("NH-001", "2026-12-24", "12.5", "10", "", "", ""); Click(desk, "登记网耗"); Idle(desk);
        Equal("网耗流水已登记。", Status(desk), "usage");
        // 1.005 has three decimal places, so the cents rule refuses it.
        Answer("NH-002", "2026-12-24", "1.005", "1", "", "", ""); Click(desk, "登记网耗"); Idle(desk);
        Equal("金额须为数字，最多两位小数。", Status(desk), "cents rule");
        Answer("2026-12-24"); Click(desk, "截止汇总"); Idle(desk);
        Equal("截止汇总已登记。", Status(desk), "close");
        // Both the usage entry and the close-off entry are listed as waiting to sync.
        True(summary.Text.Contains("网耗流水 NH-001　等待同步") && summary.Text.Contains("截止 2026-12-24　等待同步"), summary.Text);
        Click(desk, "退出管理"); Idle(desk);
        // Locking removes the owner tab again.
        True(!Get<TabControl>(desk, "tabs").TabPages.Contains(Get<TabPage>(desk, "owner")), "owner tab gone after lock");
    }

    // ---- job 12: server address of a standalone cashier numbered 0
    public static void ServerAddressOverridesHost()
    {
        // Pair(4) registers the token under number 4; the copy is then set to number 0 with a host
        // that nothing answers on.
        var profile = Pair(4); profile["number"] = 0; profile["hosts"] = new object[] { "127.0.0.2" };
        var desk = new Desk(new StoreConnection(profile, false)); desk.Show();
        // Waits for the exact retry text that the desk shows after a failed connect.
        Until(() => Get<Label>(desk, "connection").Text == "连接中断 · 正在重试", "connect failure"); Idle(desk);
        // The server address dialog replaces the host with the loopback address on which the store
        // listens.
        Answer("127.0.0.1"); Click(desk, "服务器地址"); Idle(desk);
        Equal("●  已连接    /    收银台", Get<Label>(desk, "connection").Text, "reconnected");
    }

    // ---- job 13: closing minimizes, exit waits for the running operation
    public static void CloseMinimizesAndExitCloses()
    {
        var desk = OpenDesk(StoreConnection.Load(Shop.Profile));
        // Close is turned into a minimize, so the form is neither disposed nor hidden.
        desk.Close(); Application.DoEvents();
        True(!desk.IsDisposed && desk.Visible, "still open");
        // Exit is pressed directly, without Harness.Click, so that the refresh is still running
        // when exit arrives.
        Click(desk, "刷新"); All<Button>(desk).First(b => b.Text == "退出收银台").PerformClick();
        True(!desk.IsDisposed, "exit waits for the refresh");
        // The desk goes away only after the refresh has finished.
        Until(() => desk.IsDisposed || !desk.Visible, "closed after the refresh");
    }

    // ---- jobs 14 and 15: ideas for the player and at the desk
    public static void PlayerIdeaWindowChatsPlansBuysAndSubmits()
    {
        // Connected first, because the window's caller delegate uses it straight away.
        var connection = StoreConnection.Load(Shop.Profile); connection.Connect();
        bool signed = false;
        // Each window call runs on a pool thread and returns the serialized reply. The sign-in
        // callback binds the player at the store and records that it was called.
        var window = new IdeaCenter((op, data) => Task.Run(() => Data.Serialize(connection.Call(op, data))), false, owner => { Shop.Say("bind"); Shop.Line("已登录"); return signed = true; });
        window.Show();
        Until(() => Get<Label>(window, "note").Text.StartsWith("请扫码登录"), "login hint");
        // Waits for the store's report that the window has opened a session waiting for a scan.
        Shop.Line("玩家等待扫码登录");
        Click(window, "微信登录");
        Until(() => Get<TabControl>(window, "tabs").Visible, "signed in");
        True(signed, "sign-in stand-in asked");
        var prompt = Get<TextBox>(window, "prompt"); var transcript = Get<RichTextBox>(window, "transcript");
        prompt.Text = "雨滴能点亮石板"; Get<Button>(window, "send").PerformClick();
        // The store's reply quotes the prompt back.
        Until(() => transcript.Text.Contains("你想到的是「雨滴能点亮石板」"), "AI answer");
        prompt.Text = "主角是一只猫"; Get<Button>(window, "send").PerformClick();
        Until(() => transcript.Text.Contains("你想到的是「主角是一只猫」"), "second answer");
        Get<Button>(window, "generate").PerformClick();
        var plan = Get<TextBox>(window, "plan");
        // The plan numbers the prompts in order, joined with CRLF.
        Until(() => plan.Text.Contains("1. 雨滴能点亮石板\r\n2. 主角是一只猫"), "plan in editor");
        Equal(Get<TabPage>(window, "edit"), Get<TabControl>(window, "tabs").SelectedTab, "edit tab");
        // Quota used up: the purchase buttons offer the packs, and the desk confirms the cash.
        var purchases = Get<FlowLayoutPanel>(window, "purchases");
        // Once the quota is used up, the window offers three pack buttons.
        Until(() => purchases.Controls.Count == 3, "packs offered");
        Get<TabControl>(window, "tabs").SelectedTab = Get<TabPage>(window, "chat");
        // The purchase shows a message box, which is closed without any check.
        Answer(Read((t, x) => { }));
        ((Button)purchases.Controls[0]).PerformClick();
        // The cash sale stays pending until a desk confirms it.
        Until(() => Get<Label>(window, "quota").Text.Contains("现金 5.00 元 · 等待收银确认"), "sale waits for the desk");
        var desk = OpenDesk(StoreConnection.Load(Shop.Profile));
        // The sale is found by the row nickname that equals the window's Binding.
        var sale = Grid(desk, "queue").Items.Cast<ListViewItem>().First(i => Data.Str(Row(i), "nickname") == Get<string>(window, "Binding"));
        Select(Grid(desk, "queue"), Data.Str(Row(sale), "id") + "-");
        // Unlike the fee checkout, the start step leaves the box empty, and the receipt number is
        // entered just before confirming.
        int stage = 0;
        Answer(form =>
        {
            var ok = All<Button>(form).First(b => b.Text == "开始办理" || b.Text == "确认已收款");
            if (stage == 0) { ok.PerformClick(); stage = 1; return false; }
            if (ok.Text != "确认已收款" || !ok.Enabled) return false;
            All<TextBox>(form).First().Text = "XJ-0001"; ok.PerformClick(); return true;
        });
        Click(desk, "办理扣费"); Idle(desk);
        True(Status(desk).StartsWith("已确认现金收款 5.00 元　流水 XJ-0001"), Status(desk));
        // Disposing the desk leaves the player window as the only open form.
        desk.Dispose();
        // The confirmed sale grants the pack's 10 uses.
        Until(() => Get<Label>(window, "quota").Text.StartsWith("按次  ·  剩余 10 / 10 次"), "quota granted");
        // The signed plan goes to the store.
        Get<TabControl>(window, "tabs").SelectedTab = Get<TabPage>(window, "edit");
        Get<TextBox>(window, "title").Text = "雨滴石板"; Get<TextBox>(window, "creator").Text = "小鹿";
        Answer(Read((t, x) => { }));
        Click(window, "提交署名方案");
        var projects = Get<ListBox>(window, "projects");
        // The submitted plan is listed under its title.
        Until(() => projects.Items.Count == 1 && projects.Items[0].ToString() == "雨滴石板", "submitted idea listed");
        window.Dispose();
    }

    public static void DeskIdeaCountAndReply()
    {
        var desk = OpenDesk(StoreConnection.Load(Shop.Profile));
        // The count of 1 comes from the plan submitted in the previous test.
        Equal("游戏创意 · 待处理 1", Get<Button>(desk, "ideas").Text, "idea count");
        // Returns false until the thread has loaded. The nested Until pumps messages inside the
        // handler, and Harness's answering flag keeps the timer from entering it again.
        Answer(form =>
        {
            var thread = Get<RichTextBox>(form, "thread");
            if (!thread.Text.Contains("《雨滴石板》")) return false;
            Get<TextBox>(form, "reply").Text = "第一关请再具体些";
            All<Button>(form).First(b => b.Text == "回复").PerformClick();
            Until(() => thread.Text.Contains("门店 · 回复"), "reply in thread");
            form.Close(); return true;
        });
        Get<Button>(desk, "ideas").PerformClick(); Idle(desk);
        // After the reply the count disappears from the button.
        Equal("游戏创意", Get<Button>(desk, "ideas").Text, "count cleared after the reply");
    }

    public static void PlayerLoggedOutByStoreRescans()
    {
        var connection = StoreConnection.Load(Shop.Profile); connection.Connect();
        var window = new IdeaCenter((op, data) => Task.Run(() => Data.Serialize(connection.Call(op, data))), false, owner => true);
        window.Show(); Shop.Line("玩家等待扫码登录"); Shop.Say("bind"); Shop.Line("已登录");
        // Here the refresh button checks the sign-in, and no sign-in callback runs.
        Click(window, "刷新登录状态");
        Until(() => Get<TabControl>(window, "tabs").Visible, "signed in");
        // The store ends the binding on its side.
        Shop.Say("unbind"); Shop.Line("已退出");
        Get<TextBox>(window, "prompt").Text = "再来一个想法"; Get<Button>(window, "send").PerformClick();
        // The next call finds the binding gone, and the window shows its login bar again.
        Until(() => Get<FlowLayoutPanel>(window, "access").Visible, "login bar back");
        Equal("登录已失效，请重新扫码。", Get<Label>(window, "note").Text, "message");
        // The window drops the binding and the unsent prompt.
        True(Get<string>(window, "Binding") == "" && Get<TextBox>(window, "prompt").Text == "", "cleared locally");
        window.Dispose();
    }

    // ---- job 1: the connect dialog
    public static void ConnectDialogPairsRemembersAndRequestsAnew()
    {
        var form = new ConnectWindow(); form.Show();
        // address, number, submit, code, again and note are fields that the test can reach
        // directly.
        form.address.Text = "127.0.0.1:" + Shop.Https; form.number.Text = "05";
        form.submit.PerformClick();
        string line = Shop.Line("收银台 05 申请接入");
        Until(() => form.code.Visible, "check code shown");
        // The check code on screen must equal the one in the store's log line.
        True(line.Contains("核对码 " + form.code.Text), line + " / " + form.code.Text);
        Shop.Say("allow 5"); Shop.Line("已允许收银台 05");
        Until(() => form.DialogResult == DialogResult.OK, "paired");
        Equal(Shop.Https.ToString(), form.Connection.Address.Split(':')[1], "connected");
        // station.bin is written under UserDirectory, which Harness redirects into Temp through
        // HOME and XDG_CONFIG_HOME.
        True(File.Exists(Path.Combine(Transport.UserDirectory, "station.bin")), "authorization saved");
        // The next start fills the fields and connects without a new pairing.
        var next = new ConnectWindow(); next.Show();
        Equal("127.0.0.1:" + Shop.Https, next.address.Text, "saved address"); Equal("05", next.number.Text, "saved number");
        // The saved authorization connects without a new request to the store.
        next.submit.PerformClick();
        Until(() => next.DialogResult == DialogResult.OK, "quick connect");
        // Another PC takes number 05: the saved authorization fails and 重新申请接入 pairs anew.
        Pair(5);
        var third = new ConnectWindow(); third.Show(); third.submit.PerformClick();
        Until(() => third.again.Visible, "re-request offered");
        Equal("收银台未获授权，请重新连接门店。", third.note.Text, "store's message");
        // The re-request button files a new pairing request, which is then allowed.
        third.again.PerformClick(); Shop.Line("收银台 05 申请接入"); Shop.Say("allow 5"); Shop.Line("已允许收银台 05");
        Until(() => third.DialogResult == DialogResult.OK, "paired anew");
    }

    public static void ConnectDialogCancelsAndRefusesBadInput()
    {
        var form = new ConnectWindow(); form.Show();
        // Three octets is not an IPv4 address.
        form.address.Text = "192.168.1"; form.submit.PerformClick();
        Equal("请输入正确的服务端 IPv4 地址，例如 192.168.1.10。", form.note.Text, "bad ip");
        // The dialog refuses number 0, even though a profile may carry it.
        form.address.Text = "127.0.0.1:" + Shop.Https; form.number.Text = "0"; form.submit.PerformClick();
        Equal("收银台编号必须是正整数。", form.note.Text, "bad number");
        form.number.Text = "06"; form.submit.PerformClick();
        Until(() => form.code.Visible, "pending");
        // Pressing submit while a request is pending withdraws it.
        form.submit.PerformClick();
        Until(() => form.note.Text == "已取消连接。请勿批准已取消的申请。", "cancelled");
        Shop.Line("收银台 06 撤回了接入申请");
        // A request that the dialog gave up on after two minutes can no longer be allowed.
        using (var transport = new Transport())
        {
            var hash = Hash(Guid.NewGuid().ToString("N"));
            transport.Call(new Uri("https://127.0.0.1:" + Shop.Https + "/"), "", "cashier-pair", "", "", "", new { number = 12, keyhash = hash });
            // 121 seconds is one second past the two-minute limit, which makes this test slow on
            // purpose.
            Shop.Line("收银台 12 申请接入"); Thread.Sleep(121000);
            // The store no longer lists the expired request.
            Shop.Say("allow 12"); Shop.Line("没有等待核对的接入申请");
        }
    }

    // ---- jobs 2, 4 and 5: check, standalone cashier and host modes
    public static void CheckExitsByStoreAnswer()
    {
        Equal(0, RunMain("--check", "--local", Shop.Profile), "store answers");
        var other = Profile(Shop.Profile); other["store"] = "WX-OTHER";
        // The flags may come in any order; a different store code makes the check exit 1.
        Equal(1, RunMain("--local", Write("other.json", Data.Serialize(other)), "--check"), "other store");
    }

    public static void PrepareWritesStandaloneCashier()
    {
        var path = Write("standalone.json", Data.Serialize(Pair(2)));
        // Runs prepare in a separate process; it writes an .exe next to the json and prints its
        // path.
        var prepared = Run(Exe, "--prepare", path);
        Equal(0, prepared.Item1, prepared.Item2);
        string exe = Path.ChangeExtension(path, ".exe");
        Equal(exe, prepared.Item2.Trim(), "path printed");
        // The prepared program needs no profile argument, since the profile travels inside it.
        var check = Run(exe, "--check");
        Equal(0, check.Item1, check.Item2);
        // The standalone desk of number 2 follows its policy: no journal, no owner button.
        var desk = OpenDesk(new StoreConnection(Profile(path), false));
        // Cashier number 2 gets neither the journal page nor the owner button.
        True(!Get<TabControl>(desk, "tabs").TabPages.Contains(Get<TabPage>(desk, "journal")) && !Get<Button>(desk, "manage").Visible, "policy");
        // A damaged trailer gives its message.
        byte[] bytes = File.ReadAllBytes(exe); BitConverter.GetBytes(70000).CopyTo(bytes, bytes.Length - 12);
        File.WriteAllBytes(Path.Combine(Temp, "damaged.exe"), bytes);
        var damaged = Run(Path.Combine(Temp, "damaged.exe"), "--check");
        True(damaged.Item1 == 1 && damaged.Item2.Contains("收银台连接信息已损坏"), damaged.Item2);
        // A 3-character pin is refused before anything is written.
        var shortPin = Pair(3); shortPin["pin"] = "abc";
        var refused = Run(Exe, "--prepare", Write("short.json", Data.Serialize(shortPin)));
        True(refused.Item1 == 1 && refused.Item2.Contains("收银台缺少门店连接信息"), refused.Item2);
    }

    public static void ServeRelaysLocalProfileToStore()
    {
        // The endpoint is the loopback port on which serve listens.
        var profile = Pair(7); int port = FreePort(); profile["endpoint"] = "http://127.0.0.1:" + port + "/";
        string path = Write("serve.json", Data.Serialize(profile));
        using (var serve = Start("mono", "\"" + Exe + "\" --serve \"" + path + "\""))
        {
            try
            {
                // Serve prints its first line once the listener has started, so reading it waits
                // until the relay is ready.
                serve.StandardOutput.ReadLine();
                Equal(0, RunMain("--local", path, "--check"), "check through serve");
                var connection = StoreConnection.Load(path); connection.Connect();
                // The store's refusal, an owner-only call without owner login, comes back through
                // the relay as an IOException with the store's message.
                Equal("请先进入业主管理。", Throws<IOException>(() => connection.Call("summary", new { })).Message, "store error relayed");
                var wrong = Profile(path); wrong["token"] = new string('0', 64);
                var stranger = new StoreConnection(wrong, true);
                // A token that differs from the profile's gets the relay's 401 message.
                Equal("收银台凭据无效，请重新连接。", Throws<IOException>(() => stranger.Connect()).Message, "wrong token");
            }
            finally { serve.Kill(); }
        }
        var missing = Run(Exe, "--serve", Path.Combine(Temp, "missing.json"));
        // A missing profile file makes serve exit 1.
        Equal(1, missing.Item1, "missing file");
    }

    public static void LocalPlayerOpensPlayerWindow()
    {
        using (var player = Start("mono", "\"" + Exe + "\" --local-player \"" + Shop.Profile + "\""))
        {
            // The store's log line proves that the player window opened a session; the process is
            // then killed.
            try { Shop.Line("玩家等待扫码登录"); }
            finally { player.Kill(); }
        }
        var bad = Run(Exe, "--local-player", Write("bad.json", "{not json"));
        // Unreadable JSON makes the process exit 1 and print the exception.
        True(bad.Item1 == 1 && bad.Item2.Contains("Exception"), bad.Item2);
    }

    // ---- shared help
    public static void HelpButtonsShowTheirText()
    {
        var form = new ConnectWindow(); form.Show();
        string title = null, text = null;
        Answer(Read((t, x) => { title = t; text = x; }));
        // Every "?" button carries its page's name and description; the connect dialog has one.
        All<Button>(form).First(b => b.Text == "?").PerformClick();
        Equal("连接收银台", title, "help title");
        True(text.StartsWith("填写门店服务端窗口显示的 IP"), text);
    }

    // ---- rules the jobs rest on
    public static void DataLookupsAreTolerant()
    {
        var row = (Dictionary<string, object>)Data.Parse("{\"a\":\"12\",\"b\":\"x\",\"c\":{\"d\":1},\"e\":[{\"f\":1},2,\"g\"]}");
        // Str returns "" for a null row and for a missing key.
        Equal("", Data.Str(null, "a"), "null row"); Equal("", row.Str("zz"), "absent");
        // Num parses the string "12" as 12L and gives 0 for text that is not a number.
        Equal(12L, row.Num("a"), "number"); Equal(0L, row.Num("b"), "not a number");
        True(row.Object("c") != null && row.Object("a") == null, "objects");
        // Of the array's three elements, Rows keeps only the one dictionary, and a value that is
        // not an array gives no rows.
        Equal(1, Data.Rows(row["e"]).Count(), "rows keep dictionaries"); Equal(0, Data.Rows("x").Count(), "not an array");
        // Lowercase hex with two digits per byte, so 10 becomes "0a".
        Equal("0aff", Data.Hex(new byte[] { 10, 255 }), "hex");
    }

    public static void ProfilesAreChecked()
    {
        var good = Pair(8);
        var shortToken = new Dictionary<string, object>(good) { ["token"] = "abc" };
        // The token is checked when the StoreConnection is built, before any network call.
        Equal("收银台缺少本店凭据，请重新连接。", Throws<InvalidDataException>(() => new StoreConnection(shortToken, true)).Message, "token");
        var badPort = new Dictionary<string, object>(good) { ["port"] = 70000 };
        Throws<InvalidDataException>(() => new StoreConnection(badPort, false));
        // The same port 70000 passes when the second argument is true.
        new StoreConnection(badPort, true).Dispose();
        var remote = Profile(Shop.Profile); remote["endpoint"] = "http://localhost:" + Shop.Http + "/";
        // An endpoint given by host name instead of the loopback address is refused when
        // connecting.
        Equal("本机收银配置无效。", Throws<InvalidDataException>(() => new StoreConnection(remote, true).Connect()).Message, "local endpoint");
    }

    public static void ConnectFallsBackAndChecksStore()
    {
        var profile = Pair(9); profile["hosts"] = new object[] { "127.0.0.2", "not a host", "127.0.0.1" };
        var connection = new StoreConnection(profile, false);
        connection.Connect();
        Equal("127.0.0.1:" + Shop.Https, connection.Address, "second address");
        profile["hosts"] = new object[] { "127.0.0.2" };
        var failed = Throws<IOException>(() => new StoreConnection(profile, false).Connect());
        // When every host fails, the message names the TCP port and the last WebException is kept
        // as the inner exception.
        True(failed.Message.Contains("TCP 端口 " + Shop.Https) && failed.InnerException is WebException, failed.Message);
        profile["hosts"] = new object[] { "127.0.0.1" }; profile["store"] = "WX-OTHER";
        Equal("门店身份不匹配，请核对服务端 IP。", Throws<InvalidDataException>(() => new StoreConnection(profile, false).Connect()).Message, "mismatch");
        // Call without Connect throws IOException.
        Throws<IOException>(() => new StoreConnection(profile, false).Call("desk", new { }));
    }

    public static void ErrorBodiesAreReducedToTheirMessage()
    {
        int port = FreePort();
        using (var listener = new HttpListener())
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Start();
            // Three 500 replies in turn: a JSON error object, plain text and an empty body.
            var replies = new[] { "{\"error\":\"门店已打烊。\"}", "服务维护中", "" };
            var server = Task.Run(() =>
            {
                foreach (string text in replies)
                {
                    var context = listener.GetContext(); byte[] bytes = Encoding.UTF8.GetBytes(text);
                    context.Response.StatusCode = 500; context.Response.OutputStream.Write(bytes, 0, bytes.Length); context.Response.Close();
                }
            });
            var address = new Uri("http://127.0.0.1:" + port + "/");
            foreach (string expected in new[] { "门店已打烊。", "服务维护中", "门店服务拒绝了请求。" })
                Equal(expected, Throws<IOException>(() => StoreConnection.Post(address, "desk", "t", "s", "", new { }, null)).Message, "error body");
            // Waits until the server task has answered all three requests.
            server.Wait();
        }
    }

    public static void CertificateMustMatchThePin()
    {
        var uri = new Uri("https://127.0.0.1:" + Shop.Https + "/");
        using (var transport = new Transport())
        {
            // A wrong pin fails the TLS handshake, so the WebException has no response.
            var wrong = Throws<WebException>(() => transport.Call(uri, new string('0', 64), "desk", "", "", "", new { }));
            True(wrong.Response == null, "refused before any answer");
            // The right pin reaches the store, which refuses the empty token with its own message.
            Equal("收银台未获授权，请重新连接门店。", Throws<IOException>(() => transport.Call(uri, Shop.Pin, "desk", "", "", "", new { })).Message, "pinned call reaches the store");
        }
    }
}
