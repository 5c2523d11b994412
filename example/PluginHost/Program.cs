// The start: does the host panel's part for the plug-in and no more. The argument picks the application:
// "instance" (a game instance, based in the current folder) or "controller". Then each line of standard
// input, `Method {json}`, calls that [JSONMethod] of the web methods or [ScheduleableTask] of the plug-in,
// with the JSON object's fields as the parameters by name, and prints the result once every task it
// started has ended. Results go to stdout; the host's logger writes to stderr.
using System.Reflection;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StorePlugin;
using Unity;

string dir = Directory.GetCurrentDirectory();
IApplicationWrapper app = args.FirstOrDefault() switch
{
	"instance" => new GameInstanceApplication(dir),
	"controller" => new CompositeServerStatus(dir),
	_ => throw new ArgumentException("Usage: PluginHost instance|controller")
};
var container = Host.CreateContainer(app);
var tasks = (RunningTasksManager)container.Resolve<IRunningTasksManager>();
var plugin = container.Resolve<PluginMain>();
var web = await plugin.InitAsync();
await plugin.PostInitAsync();
// A RunningTask's Ended is a Task, which says nothing to the user: leave Task members out.
var json = new JsonSerializerSettings { Formatting = Formatting.Indented, ContractResolver = new NoTasks(),
	Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() } };

while (Console.ReadLine() is string line)
{
	var call = line.Trim().Split(' ', 2);
	if (call[0] == "") continue;
	try
	{
		object target = web;
		var method = Find(web, call[0], typeof(JSONMethodAttribute));
		if (method == null) (target, method) = (plugin, Find(plugin, call[0], typeof(ScheduleableTaskAttribute)));
		if (method == null) throw new MissingMethodException($"No web method or scheduleable task named {call[0]}");

		var given = call.Length > 1 ? JObject.Parse(call[1]) : new JObject();
		var values = method.GetParameters().Select(p => given.TryGetValue(p.Name!, out var v) ? v.ToObject(p.ParameterType)
			: p.HasDefaultValue ? p.DefaultValue : throw new ArgumentException($"Missing parameter {p.Name}")).ToArray();

		var result = method.Invoke(target, values);
		if (result is Task task)
		{
			await task;
			// A plain Task's runtime type may still be a Task<T> of an internal type: read the declared type.
			result = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result")!.GetValue(task) : null;
		}
		var ended = await tasks.WaitForAllAsync();
		Console.WriteLine(JsonConvert.SerializeObject(result, json));
		foreach (var t in ended) Console.WriteLine($"Task \"{t.Name}\": {t.State} {t.Message}".TrimEnd());
	}
	catch (Exception e)
	{
		var error = e is TargetInvocationException { InnerException: { } inner } ? inner : e;
		Console.WriteLine($"Error: {error.GetType().Name}: {error.Message}");
	}
}

MethodInfo? Find(object target, string name, Type attribute) =>
	target.GetType().GetMethods().FirstOrDefault(m => m.Name == name && m.IsDefined(attribute));

class NoTasks : Newtonsoft.Json.Serialization.DefaultContractResolver
{
	protected override Newtonsoft.Json.Serialization.JsonProperty CreateProperty(MemberInfo member, MemberSerialization serialization)
	{
		var property = base.CreateProperty(member, serialization);
		property.Ignored |= typeof(Task).IsAssignableFrom(property.PropertyType);
		return property;
	}
}
