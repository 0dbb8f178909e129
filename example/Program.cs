// Plays the COM caller: calls the ISystemToolsPsiProxy method named by the first argument with the rest as
// its string parameters, in order, and prints each out parameter as "name: value".
using System;
using System.Linq;
using System.Reflection;
using SystemTools_PSI;

public static class Program
{
    public static int Main(string[] args)
    {
        // GetMethod looks the name up case-sensitively; it cannot meet two methods of one name,
        // since the interface overloads none.
        MethodInfo method = args.Length > 0 ? typeof(ISystemToolsPsiProxy).GetMethod(args[0]) : null;
        ParameterInfo[] parameters = method?.GetParameters() ?? new ParameterInfo[0];
        // Out parameters take no argument. For example, GetExchangeServers needs exactly two words
        // after its name: remoteserver and domain.
        if (method == null || args.Length - 1 != parameters.Count(p => !p.IsOut))
        {
            Console.Error.WriteLine("usage: example METHOD ARGUMENT...");
            foreach (MethodInfo m in typeof(ISystemToolsPsiProxy).GetMethods())
            {
                Console.Error.WriteLine($"  {m.Name} {string.Join(" ", m.GetParameters().Where(p => !p.IsOut).Select(p => p.Name))}");
            }
            return 2;
        }

        ISystemToolsPsiProxy proxy = new SystemToolsPsiProxy();
        object[] values = new object[parameters.Length];
        int next = 1;
        for (int i = 0; i < parameters.Length; i++)
        {
            // Invoke writes each out value back into this array, and the loop below reads it from
            // there.
            values[i] = parameters[i].IsOut ? null : args[next++];
        }
        method.Invoke(proxy, values);
        for (int i = 0; i < parameters.Length; i++)
        {
            if (parameters[i].IsOut)
            {
                Console.WriteLine($"{parameters[i].Name}: {(values[i] is string[] list ? string.Join(", ", list) : values[i])}");
            }
        }
        return 0;
    }
}
