// Stand-in for the AMP host's SDK (ModuleShared): the plug-in base, its settings and web-method bases,
// the attributes the plug-in uses, the application wrapper and the feature manager. Written from the plug-in's calls.
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ModuleShared
{
    public abstract class AMPPlugin
    {
        public abstract Task<WebMethodsBase> InitAsync();
        public virtual Task PostInitAsync() => Task.CompletedTask;
        public abstract IEnumerable<SettingStore> SettingStores { get; }
        public abstract bool HasFrontendContent { get; }
    }

    public abstract class WebMethodsBase { }
    public abstract class SettingStore { }
    public abstract class SettingSectionStore { }

    [AttributeUsage(AttributeTargets.Enum)]
    public class WriteAsStringAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class SettingsGroupNameAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ScheduleableTaskAttribute(string description, string category) : Attribute
    {
        public string Description { get; } = description;
        public string Category { get; } = category;
    }

    public class ActionResult
    {
        public bool Status { get; init; }
        public string Reason { get; init; } = string.Empty;
        public static ActionResult Success => new() { Status = true };
        public static ActionResult FailureReason(string reason) => new() { Reason = reason };
    }

    public class EventArgs<T>(T value) : EventArgs
    {
        public T Value { get; } = value;
    }

    public enum ApplicationState { Stopped, Ready }

    public interface IApplicationWrapper
    {
        string BaseDirectory { get; }
        ApplicationState State { get; }
        void Stop();
    }

    public class GenericApp(string baseDirectory) : IApplicationWrapper
    {
        public string BaseDirectory { get; } = baseDirectory;
        public ApplicationState State { get; private set; } = ApplicationState.Ready;
        public void Stop() => State = ApplicationState.Stopped;
    }

    public class MinecraftApp(string baseDirectory) : GenericApp(baseDirectory) { }
    public class CompositeServerStatus(string baseDirectory) : GenericApp(baseDirectory) { }

    public interface IFeatureManager
    {
        void RegisterFeature<T>(T feature) where T : notnull;
        T? GetFeature<T>();
    }

    public class FeatureManager : IFeatureManager
    {
        private readonly Dictionary<Type, object> features = [];
        public void RegisterFeature<T>(T feature) where T : notnull => features[typeof(T)] = feature;
        public T? GetFeature<T>() => features.TryGetValue(typeof(T), out object? feature) ? (T)feature : default;
    }

    public interface IConfigSerializer
    {
        T Load<T>() where T : new();
        void Save(object settings);
    }

    /// <summary>Keeps each settings type as a JSON file, named after the type, in one folder.</summary>
    public class JsonConfigSerializer(string folder) : IConfigSerializer
    {
        private static readonly JsonSerializerSettings Options = new() { Converters = [new StringEnumConverter()], Formatting = Formatting.Indented };

        private string PathOf(Type type) => Path.Combine(folder, type.Name + ".json");

        public T Load<T>() where T : new() =>
            File.Exists(PathOf(typeof(T))) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(PathOf(typeof(T))), Options) ?? new T() : new T();

        public void Save(object settings)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(PathOf(settings.GetType()), JsonConvert.SerializeObject(settings, Options));
        }
    }
}
