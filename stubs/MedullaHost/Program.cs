/*
 * Stand-in of the framework's host program. It changes to its own folder, starts the navigation
 * server stand-in on 127.0.0.1:4321, loads ZenbeRia.dll and starts its cart through the
 * activator, then reads typed commands until quit or the end of input:
 *   set <cart|adapter|remote>.<field path> <value>    get <cart|adapter|remote>.<field path>
 *   panel on|off    wait <ms>    quit
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using CartActivator;

Directory.SetCurrentDirectory(AppContext.BaseDirectory);
StartNavigationServer();
var launcher = Launcher.Start(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ZenbeRia.dll")));
Console.WriteLine("cart started");

string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    string[] words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    try
    {
        switch (words[0])
        {
            case "set" when words.Length == 3:
                Set(words[1], words[2]);
                break;
            case "get" when words.Length == 2:
                Console.WriteLine($"{words[1]} = {Resolve(words[1], out _, out _)}");
                break;
            case "panel" when words.Length == 2:
                launcher.PanelOpen = words[1] == "on";
                break;
            case "wait" when words.Length == 2:
                Thread.Sleep(int.Parse(words[1]));
                break;
            default:
                Console.WriteLine($"error: unknown command '{line}'");
                break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine($"error: {ex.Message}");
    }
}
Environment.Exit(0);

/// Follows a path of fields, properties and array indexes from cart, adapter or remote; returns
/// the value and where it is held.
object Resolve(string path, out object owner, out string member)
{
    string[] parts = path.Split('.');
    object value = parts[0] switch
    {
        "cart" => launcher.Cart,
        "adapter" => launcher.Cart.ComponentAdapter,
        "remote" => launcher.Controller,
        _ => throw new ArgumentException($"unknown root '{parts[0]}'"),
    };
    owner = null;
    member = null;
    foreach (string part in parts[1..])
    {
        owner = value;
        member = part;
        value = Get(value, part);
    }
    return value;
}

object Get(object owner, string member) => owner switch
{
    Array array => array.GetValue(int.Parse(member)),
    _ => (object)owner.GetType().GetField(member) is FieldInfo f ? f.GetValue(owner)
        : owner.GetType().GetProperty(member)?.GetValue(owner) ?? throw new ArgumentException($"no member '{member}'"),
};

void Set(string path, string text)
{
    object old = Resolve(path, out object owner, out string member);
    if (owner == null) throw new ArgumentException("nothing to set");
    object value = Convert.ChangeType(text, old?.GetType() ?? typeof(string), CultureInfo.InvariantCulture);
    if (owner is Array array) array.SetValue(value, int.Parse(member));
    else if (owner.GetType().GetField(member) is FieldInfo field) field.SetValue(owner, value);
    else owner.GetType().GetProperty(member).SetValue(owner, value);
}

/// Navigation server stand-in: answers every request and prints each command that differs from
/// the previous one.
static void StartNavigationServer()
{
    var listener = new HttpListener();
    listener.Prefixes.Add("http://127.0.0.1:4321/");
    listener.Start();
    new Thread(() =>
    {
        string last = null;
        while (true)
        {
            var context = listener.GetContext();
            string cmd = context.Request.QueryString["cmd"];
            if (cmd != last) Console.WriteLine($"detour: {cmd}");
            last = cmd;
            byte[] reply = Encoding.UTF8.GetBytes("ok");
            context.Response.OutputStream.Write(reply);
            context.Response.Close();
        }
    }) { IsBackground = true }.Start();
}
