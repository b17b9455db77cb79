/*
 * The second half of RecordingCompanionBridge (MainWindow.RecordingCompanionLoader.cs): the component handle, the
 * reflection helpers its late-bound calls go through, the assembly resolver for the component
 * folders, and Dispose. Arguments are matched to a component method by name and count, each
 * argument converted to the parameter's type; a method that cannot take them is "missing", so the
 * fallback chains of the first half move on to their next shape. Events are hooked with delegates
 * built for the component's own handler types and unhooked again on Dispose.
 */
using System.Globalization;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;
using System.Reflection;
using System.Runtime.Loader;
using System.Windows;

namespace TaltaTra;

public partial class MainWindow : Window
{
    /// <summary>
    /// The Resolving handler body both component bridges use, each with its own probe set and
    /// under a lock on that set. It runs only after default probing fails, tries Name.dll in each
    /// directory in the set's unspecified order and loads the first file found into the default
    /// context; null lets the load fail normally.
    /// </summary>
    private static Assembly? ResolveFromProbeDirectories(HashSet<string> probeDirectories, AssemblyName assemblyName)
    {
        lock (probeDirectories)
        {
            foreach (string directory in probeDirectories)
            {
                string candidate = Path.Combine(directory, assemblyName.Name + ".dll");
                if (File.Exists(candidate))
                {
                    return AssemblyLoadContext.Default.LoadFromAssemblyPath(candidate);
                }
            }
        }

        return null;
    }

    private sealed partial class RecordingCompanionBridge
    {
        /// <summary>
        /// Folders the recording resolver probes. Only folders that exist when RegisterResolver
        /// runs are added, and the case-insensitive comparer keeps one entry per path.
        /// </summary>
        private static readonly HashSet<string> probeDirectories = new(StringComparer.OrdinalIgnoreCase);

        private sealed record ComponentHandle(string ComponentRoot, Assembly Assembly, Type Type, object Instance);

        /// <summary>
        /// Unhooks every forwarded event and then disposes both component instances that are
        /// disposable. Only the first call does anything. A component that throws from its own
        /// Dispose does not stop the other from being disposed.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }

            foreach (var (source, eventInfo, handler) in subscriptions)
            {
                eventInfo.RemoveEventHandler(source, handler);
            }

            subscriptions.Clear();
            foreach (var instance in new[] { recordingMode.Instance, recordingLibrary.Instance })
            {
                try
                {
                    (instance as IDisposable)?.Dispose();
                }
                catch
                {
                    // 组件自身释放失败不影响另一个组件的释放。
                }
            }
        }

        /// <summary>
        /// Existing folders are added on every call, so the direct library path and a full bridge
        /// share one probe list. The handler is attached once, guarded by resolverRegistered under
        /// the same lock.
        /// </summary>
        private static void RegisterResolver(string[] roots)
        {
            lock (probeDirectories)
            {
                foreach (var root in roots)
                {
                    if (Directory.Exists(root))
                    {
                        probeDirectories.Add(root);
                    }
                }

                if (resolverRegistered)
                {
                    return;
                }

                AssemblyLoadContext.Default.Resolving += (_, assemblyName) => ResolveFromProbeDirectories(probeDirectories, assemblyName);
                resolverRegistered = true;
            }
        }

        /// <summary>
        /// A public instance property of that name, matched ignoring case, or else a public field;
        /// null when neither exists or the value is null.
        /// </summary>
        private static object? ReadMember(object target, string memberName)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
            var type = target.GetType();
            var property = type.GetProperty(memberName, flags);
            if (property is not null && property.GetIndexParameters().Length == 0)
            {
                return property.GetValue(target);
            }

            return type.GetField(memberName, flags)?.GetValue(target);
        }

        /// <summary>
        /// Sets a public writable property, or else a public non-readonly field, converting the
        /// value to the member's type. A member that is missing or cannot be written is skipped.
        /// </summary>
        private static void SetWritableMember(object target, string memberName, object? value)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;
            var type = target.GetType();
            var property = type.GetProperty(memberName, flags);
            if (property is not null)
            {
                if (property.CanWrite && property.SetMethod?.IsPublic == true)
                {
                    property.SetValue(target, ConvertArgument(value, property.PropertyType));
                }

                return;
            }

            var field = type.GetField(memberName, flags);
            if (field is not null && !field.IsInitOnly)
            {
                field.SetValue(target, ConvertArgument(value, field.FieldType));
            }
        }

        /// <summary>
        /// Copies each shell setting onto the component's property of the same name. A property
        /// the target lacks, cannot write or cannot take the value's type is left as it was, so a
        /// component with fewer settings still receives the ones it knows.
        /// </summary>
        private static void CopyMatchingProperties(RecordingModeShellSettings source, object target)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;
            var targetType = target.GetType();
            foreach (var sourceProperty in typeof(RecordingModeShellSettings).GetProperties(flags))
            {
                var targetProperty = targetType.GetProperty(sourceProperty.Name, flags);
                if (targetProperty is null || !targetProperty.CanWrite || targetProperty.SetMethod?.IsPublic != true)
                {
                    continue;
                }

                try
                {
                    targetProperty.SetValue(target, ConvertArgument(sourceProperty.GetValue(source), targetProperty.PropertyType));
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidCastException or FormatException or OverflowException)
                {
                }
            }
        }

        /// <summary>
        /// Hooks a component event with a delegate of the event's own handler type that passes
        /// the last argument on: e for (sender, e), the value for Action&lt;T&gt;, null for no
        /// argument. An event the component lacks is skipped. The hookup is recorded for Dispose.
        /// </summary>
        private void Subscribe(object source, string eventName, Action<object?> handler)
        {
            var eventInfo = source.GetType().GetEvent(eventName, BindingFlags.Public | BindingFlags.Instance);
            var handlerType = eventInfo?.EventHandlerType;
            if (eventInfo is null || handlerType is null)
            {
                return;
            }

            var parameters = handlerType.GetMethod("Invoke")!.GetParameters()
                .Select(parameter => Expression.Parameter(parameter.ParameterType, parameter.Name))
                .ToArray();
            Expression payload = parameters.Length == 0
                ? Expression.Constant(null, typeof(object))
                : Expression.Convert(parameters[^1], typeof(object));
            var forwarder = Expression.Lambda(
                handlerType,
                Expression.Invoke(Expression.Constant(handler), payload),
                parameters).Compile();
            eventInfo.AddEventHandler(source, forwarder);
            subscriptions.Add((source, eventInfo, forwarder));
        }

        /// <summary>
        /// The public instance method of that name that can take the arguments: no fewer
        /// parameters than arguments, every argument convertible to its parameter, and every
        /// parameter beyond them optional. Of several, the one with the fewest parameters wins.
        /// Null when none fits, which Invoke reports as MissingMethodException.
        /// </summary>
        private static MethodInfo? FindCompatibleMethod(Type type, string methodName, object?[] args)
        {
            return type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(method => string.Equals(method.Name, methodName, StringComparison.Ordinal) && !method.ContainsGenericParameters)
                .Select(method => (Method: method, Parameters: method.GetParameters()))
                .Where(candidate => candidate.Parameters.Length >= args.Length
                    && candidate.Parameters.Skip(args.Length).All(parameter => parameter.IsOptional)
                    && args.Select((arg, index) => CanConvertArgument(arg, candidate.Parameters[index].ParameterType)).All(fits => fits))
                .OrderBy(candidate => candidate.Parameters.Length)
                .Select(candidate => candidate.Method)
                .FirstOrDefault();
        }

        /// <summary>
        /// The cases ConvertArgument handles: null for a reference or nullable type, a value that
        /// already fits, a name or number for an enum, a number for another number type, and the
        /// shell settings for a component class with a parameterless constructor.
        /// </summary>
        private static bool CanConvertArgument(object? value, Type parameterType)
        {
            if (parameterType.IsByRef)
            {
                return false;
            }

            if (value is null)
            {
                return !parameterType.IsValueType || Nullable.GetUnderlyingType(parameterType) is not null;
            }

            if (parameterType.IsInstanceOfType(value))
            {
                return true;
            }

            var targetType = Nullable.GetUnderlyingType(parameterType) ?? parameterType;
            if (targetType.IsEnum)
            {
                return value is string || value.GetType().IsPrimitive;
            }

            if (value is RecordingModeShellSettings)
            {
                return targetType.IsClass && targetType != typeof(string) && targetType.GetConstructor(Type.EmptyTypes) is not null;
            }

            return (targetType.IsPrimitive || targetType == typeof(decimal))
                && (value.GetType().IsPrimitive || value is decimal);
        }

        /// <summary>
        /// Null and values that already fit pass unchanged. Enums take a name (ignoring case) or a
        /// number, the shell settings become a new instance of the component's settings type with
        /// the matching properties copied, and other convertible values go through
        /// Convert.ChangeType with the invariant culture.
        /// </summary>
        private static object? ConvertArgument(object? value, Type targetType)
        {
            if (value is null || targetType.IsInstanceOfType(value))
            {
                return value;
            }

            var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
            if (type.IsEnum)
            {
                return value is string name ? Enum.Parse(type, name, ignoreCase: true) : Enum.ToObject(type, value);
            }

            if (value is RecordingModeShellSettings settings)
            {
                var converted = Activator.CreateInstance(type)
                    ?? throw new InvalidOperationException($"无法创建组件设置：{type.FullName}");
                CopyMatchingProperties(settings, converted);
                return converted;
            }

            return value is IConvertible
                ? Convert.ChangeType(value, type, CultureInfo.InvariantCulture)
                : value;
        }

        /// <summary>
        /// The parameter's declared default when it has one, otherwise the type's default (null
        /// for reference types).
        /// </summary>
        private static object? GetDefaultArgument(ParameterInfo parameter)
        {
            if (parameter.HasDefaultValue)
            {
                return parameter.DefaultValue;
            }

            return parameter.ParameterType.IsValueType
                ? Activator.CreateInstance(parameter.ParameterType)
                : null;
        }

        /// <summary>
        /// Only the custom mode has a frame size and rate of its own, parsed from CustomResolution
        /// ("2560x1440" gives 2560 and 1440) and CustomFps. Other modes give null, so the library
        /// request keeps its own default.
        /// </summary>
        private static int? ResolveWidth(RecordingModeShellSettings settings)
        {
            return TryParseCustomResolution(settings, out var width, out _) ? width : null;
        }

        private static int? ResolveHeight(RecordingModeShellSettings settings)
        {
            return TryParseCustomResolution(settings, out _, out var height) ? height : null;
        }

        private static int? ResolveFps(RecordingModeShellSettings settings)
        {
            return settings.RecordModeId == "custom" && settings.CustomFps > 0 ? settings.CustomFps : null;
        }

        private static bool TryParseCustomResolution(RecordingModeShellSettings settings, out int width, out int height)
        {
            width = 0;
            height = 0;
            var parts = (settings.CustomResolution ?? string.Empty).Split('x', 'X');
            return settings.RecordModeId == "custom"
                && parts.Length == 2
                && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out width)
                && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out height);
        }

        /// <summary>
        /// Text payloads pass through; an object payload gives its Message member, or else its
        /// own ToString; null gives an empty string.
        /// </summary>
        private static string ToDisplayText(object? payload)
        {
            return payload switch
            {
                null => string.Empty,
                string text => text,
                _ => ReadObjectStringMember(payload, "Message") ?? payload.ToString() ?? string.Empty
            };
        }
    }
}
