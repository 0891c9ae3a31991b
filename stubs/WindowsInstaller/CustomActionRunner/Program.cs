// Stands in for the Windows Installer host's part: it loads a custom action assembly, runs one
// named [CustomAction] against a Session holding the given CustomActionData and properties, and
// prints the log, the properties the action set and the ActionResult.
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;

namespace CustomActionRunner
{
	internal static class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.Error.WriteLine("usage: CustomActionRunner.exe ASSEMBLY ACTION CUSTOMACTIONDATA [PROPERTY=VALUE ...]");
				return 2;
			}
			MethodInfo action = FindAction(Assembly.LoadFrom(System.IO.Path.GetFullPath(args[0])), args[1]);
			if (action == null)
			{
				Console.Error.WriteLine("no [CustomAction] named " + args[1] + " in " + args[0]);
				return 2;
			}

			Dictionary<string, string> properties = new Dictionary<string, string>();
			if (args[2].Length > 0) properties["CustomActionData"] = args[2];
			for (int i = 3; i < args.Length; i++)
			{
				int equals = args[i].IndexOf('=');
				if (equals <= 0)
				{
					Console.Error.WriteLine("not PROPERTY=VALUE: " + args[i]);
					return 2;
				}
				properties[args[i].Substring(0, equals)] = args[i].Substring(equals + 1);
			}
			Dictionary<string, string> before = new Dictionary<string, string>(properties);

			Session session = new Session(properties, line => Console.WriteLine("log: " + line));
			// Cancelling the installation closes the session.
			Console.CancelKeyPress += (sender, e) => { e.Cancel = true; session.Close(); };
			ActionResult result;
			try
			{
				result = (ActionResult)action.Invoke(null, new object[] { session });
			}
			catch (TargetInvocationException e)
			{
				// The installer fails an action whose exception escapes it.
				Console.WriteLine("log: exception: " + e.InnerException);
				result = ActionResult.Failure;
			}
			session.Close();

			foreach (KeyValuePair<string, string> p in properties)
			{
				string old;
				if (!before.TryGetValue(p.Key, out old) || old != p.Value) Console.WriteLine("property: " + p.Key + "=" + p.Value);
			}
			foreach (string name in before.Keys)
			{
				if (!properties.ContainsKey(name)) Console.WriteLine("property: " + name + "= (removed)");
			}
			Console.WriteLine("result: " + result + " (" + (int)result + ")");
			return result == ActionResult.Success ? 0 : 1;
		}

		/// <summary>
		/// The entry point named ACTION: a public static [CustomAction] method taking a Session.
		/// </summary>
		private static MethodInfo FindAction(Assembly assembly, string name)
		{
			foreach (Type type in assembly.GetTypes())
			{
				MethodInfo method = type.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Session) }, null);
				if (method != null && method.ReturnType == typeof(ActionResult) && method.IsDefined(typeof(CustomActionAttribute), false)) return method;
			}
			return null;
		}
	}
}
