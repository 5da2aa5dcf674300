using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[CollectionDefinition("desk", DisableParallelization = true)]
public class DeskCollection : ICollectionFixture<Service> { }

/// <summary>
/// The service stand-in on a free loopback port with MIO_BASE_URL pointing at it, and the user's
/// data (XDG_DATA_HOME under Mono) in a temp folder for the run.
/// </summary>
public sealed class Service : IDisposable
{
    public readonly string Url, Data;
    readonly MioServer server;
    readonly HttpClient http = new HttpClient();
    readonly JavaScriptSerializer json = new JavaScriptSerializer();

    public Service()
    {
        Data = Path.Combine(Path.GetTempPath(), "mio-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Data);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = new MioServer(port);
        Url = "http://127.0.0.1:" + port;
        Environment.SetEnvironmentVariable("MIO_BASE_URL", Url);
    }

    public string Folder { get { return Path.Combine(Data, "Mio"); } }

    /// <summary>Starts over with an empty Mio folder, as the install step of a first start leaves it.</summary>
    public void EmptyFolder()
    {
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        Directory.CreateDirectory(Folder);
    }

    public string Page(string address) { return Task.Run(() => http.GetStringAsync(address)).Result; }

    /// <summary>A fresh one-time code from the sign-in page, for a new account.</summary>
    public string Code() { return Regex.Match(Page(Url + "/pair"), "code=([a-f0-9]{64})").Groups[1].Value; }

    public Dictionary<string, object> Post(string token, object body, HttpStatusCode expected = HttpStatusCode.OK)
    {
        return Task.Run(async () =>
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, Url + "/api/desktop") { Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json") })
            {
                if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using (var response = await http.SendAsync(request))
                {
                    Assert.Equal(expected, response.StatusCode);
                    return json.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
                }
            }
        }).Result;
    }

    public void Dispose()
    {
        server.Dispose();
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}

/// <summary>
/// A Mio window as the program builds it, with a fresh Mio folder. Its Shown handler is left out:
/// in the test host it would install a copy of the host and start a watchdog of it.
/// </summary>
sealed class Desk : IDisposable
{
    const BindingFlags Inside = BindingFlags.NonPublic | BindingFlags.Instance;
    public readonly Mio Window;
    readonly Service service;

    public Desk(Service service)
    {
        this.service = service;
        service.EmptyFolder();
        Window = new Mio("open");
        var key = (typeof(Form).GetField("ShownEvent", BindingFlags.NonPublic | BindingFlags.Static) ?? typeof(Form).GetField("EVENT_SHOWN", BindingFlags.NonPublic | BindingFlags.Static)).GetValue(null);
        var events = (EventHandlerList)typeof(Component).GetProperty("Events", Inside).GetValue(Window);
        events.RemoveHandler(key, events[key]);
        Window.Show();
        Focus();
    }

    /// <summary>Brings the window back to the front, as a click on it would.</summary>
    public void Focus()
    {
        Window.Activate();
        Window.Focus();
        Pump(() => Window.ContainsFocus);
    }

    public string Token { get { return Get<string>("token"); } }
    public string Status { get { return Get<Label>("status").Text; } }
    public string File(string name) { return Path.Combine(service.Folder, name); }

    public T Get<T>(string field) { return (T)typeof(Mio).GetField(field, Inside).GetValue(Window); }

    /// <summary>Calls a member of the window, and pumps its messages until a returned task ends.</summary>
    public object Call(string method, params object[] arguments)
    {
        var result = typeof(Mio).GetMethod(method, Inside).Invoke(Window, arguments);
        var task = result as Task;
        if (task != null) { Pump(() => task.IsCompleted); task.GetAwaiter().GetResult(); }
        return result;
    }

    public static IEnumerable<Control> All(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (var inner in All(child)) yield return inner;
        }
    }

    /// <summary>Clicks the visible button with this text, as the user would.</summary>
    public static void Click(Control parent, string text)
    {
        var button = All(parent).OfType<Button>().Single(b => b.Text == text && b.Visible);
        button.PerformClick();
    }

    public void Click(string text) { Click(Window, text); }

    public static bool Shows(Control parent, string text) { return All(parent).Any(c => c.Text == text && c.Visible); }

    public void Menu(params string[] path)
    {
        ToolStripItemCollection items = Get<NotifyIcon>("tray").ContextMenuStrip.Items;
        ToolStripMenuItem item = null;
        foreach (var text in path)
        {
            item = items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
            items = item.DropDownItems;
        }
        item.PerformClick();
    }

    /// <summary>Connects with a fresh code through the code box and Connect, as a user would.</summary>
    public void Connect()
    {
        Click("Have a connection code?");
        Get<TextBox>("code").Text = service.Code();
        Click("Connect");
        Pump(() => Status.StartsWith("✓ Connected", StringComparison.Ordinal));
    }

    public static void Pump(Func<bool> done, int seconds = 20)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("The window did not get there in time.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Answers the next form titled title once it is open, from inside the modal loop that shows it.
    /// </summary>
    public static void When(string title, Action<Form> answer)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += delegate
        {
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible);
            if (form == null) return;
            timer.Dispose();
            answer(form);
        };
        timer.Start();
    }

    /// <summary>Answers the next message box with this caption and hands back its text.</summary>
    public static Func<string> Answer(string caption, DialogResult result)
    {
        string text = null;
        When(caption, box =>
        {
            text = (string)box.GetType().GetField("msgbox_text", Inside).GetValue(box);
            box.DialogResult = result;
        });
        return () => { Pump(() => text != null); return text; };
    }

    public void Dispose()
    {
        if (Window.IsDisposed) return;
        Menu("Quit Mio");
        Pump(() => Window.IsDisposed);
    }
}
