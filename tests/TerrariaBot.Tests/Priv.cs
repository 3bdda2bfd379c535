using System.Reflection;

namespace TerrariaBot.Tests;

// Reaches the bot's private fields and methods, as the tests need its map and rules.
static class Priv
{
    const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Instance;
    public static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, Flags)!.GetValue(o)!;
    public static void Set(object o, string field, object? value) => o.GetType().GetField(field, Flags)!.SetValue(o, value);
    public static T Call<T>(object o, string method, params object[] args) => (T)o.GetType().GetMethod(method, Flags)!.Invoke(o, args)!;
}
