/*
 * Covers start-up behaviour driven by the fixture's login and params: the welcome message window
 * and its counts, the knowledge base search, the message sound switches and the welcome page's
 * browser version check. The sound tests push messages and count SOUND lines, so their assertions
 * depend on each played sound writing exactly one such line.
 */
using Xunit;

public class StartTests
{
    [Fact]
    public void LoginAskingForNoticesShowsThemOnTheWelcomeMessageWindow()
    {
        // Logs in with the weak password flag and message notify on. Two of the three counts come
        // from oa_wait_accept_count and msg_count; the middle one has no param and shows 0.
        var output = HostRunner.Run(@"{
            ""login"": {""uid"": 7, ""username"": ""amy""},
            ""params"": {""login_weak_pwd"": ""1"", ""cfg_message_notify"": ""1"", ""oa_wait_accept_count"": ""2"", ""msg_count"": ""5""}
        }", "wait 20", "dump #list", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("LOGIN amy", output);
        Assert.Contains("OPEN MainWindowHook", output);
        Assert.Contains("OPEN WelcomeMessageWindow", output);
        // The weak password line is drawn in red and carries SecretEditWindow as its action.
        Assert.Contains("div.line[action=SecretEditWindow] (color:red)", output);
        Assert.Contains("span.txt \"你的密码过于简单，请立即修改密码\"", output);
        Assert.Contains("span.txt \"待接收事务：\"", output);
        Assert.Contains("span.num \"2\"", output);
        Assert.Contains("span.txt \"待处理事务：\"", output);
        Assert.Contains("span.num \"0\"", output);
        Assert.Contains("span.txt \"待处理通知：\"", output);
        Assert.Contains("span.num \"5\"", output);
        Assert.Contains("QUIT", output);
    }

    [Fact]
    public void MessageNoticeWithAllCountsZeroOpensNoWindow()
    {
        // With notify on but msg_count 0 and no other counts set, no window opens, which is
        // checked by listing the open windows.
        var output = HostRunner.Run(@"{""params"": {""cfg_message_notify"": ""1"", ""msg_count"": ""0""}}", "wait 20", "windows", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.DoesNotContain("WelcomeMessageWindow", output);
    }

    [Fact]
    public void KnowledgeBaseSearchHandsTheEscapedKeywordToTheShell()
    {
        var output = HostRunner.Run("{}", "open KnowledgeBaseSearchWindow", "set #keyword 退货 a&b", "click #btn_ok", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("OPEN KnowledgeBaseSearchWindow", output);
        // The keyword is percent-encoded as UTF-8 before it reaches the shell, so the space
        // becomes %20 and the ampersand %26 instead of splitting the query.
        Assert.Contains("SHELL https://www.yuque.com/search?type=content&scope=wdterpqjb&tab=group&p=1&sence=undefined&q=%E9%80%80%E8%B4%A7%20a%26b", output);
    }
    [Fact]
    public void PushedMessagesSoundUntilTheMainWindowSwitchIsTurnedOff()
    {
        var output = HostRunner.Run(@"{""local"": {""config"": [{""key"": ""msg_play_audio"", ""value"": ""1""}]}}",
            "push {\"type\":10,\"title\":\"新订单\"}", "click #play_msg_audio", "push {\"type\":10,\"title\":\"新订单2\"}", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.DoesNotContain("CONFIRM", output);
        // Only the first push sounds, because clicking #play_msg_audio turns the locally stored
        // msg_play_audio off before the second push. No confirmation is asked.
        Assert.Equal(1, HostRunner.Count(output, "SOUND m /wav/message.wav"));
        Assert.Equal(1, HostRunner.Count(output, "SOUND"));
    }

    [Fact]
    public void TheMessagePopupsSoundSwitchTurnsTheMainWindowsOffToo()
    {
        var output = HostRunner.Run(@"{""local"": {""config"": [{""key"": ""msg_play_audio"", ""value"": ""1""}]}}",
            "click #message_menu", "click .play_msg_audio", "close", "dump #play_msg_audio", "push {\"type\":10,\"title\":\"新订单\"}", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The popup's switch and the main window's checkbox share one setting, so the main box
        // reads false once the popup is closed, and a later push stays silent.
        Assert.Contains("input[type=checkbox]#play_msg_audio = false", output);
        Assert.DoesNotContain("SOUND", output);
    }

    [Fact]
    public void WelcomeScreenNavigatesAndAnOldBrowserIsAlerted()
    {
        var output = HostRunner.Run("{}", "open WelcomeWindow", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.DoesNotContain("ALERT", output);
        Assert.Contains("HOST WebBrowser.Navigate https://www.vendor.example/erp/version3/welcome_main_v3_new.html", output);
        // A second run with an old ie_version must raise the alert and still navigate.
        output = HostRunner.Run(@"{""ie_version"": ""6.0.2900""}", "open WelcomeWindow", "quit");
        Assert.Contains("ALERT 浏览器版本过低，请升级IE浏览器版本以获得更好的体验", output);
        Assert.Contains("HOST WebBrowser.Navigate", output);
    }
}
