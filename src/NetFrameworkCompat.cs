// What the launcher calls from .NET 8 and neither net48 nor the Polyfill package provides.
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ALVELIO.Informes.Lanzador
{
    /// <summary>
    /// Stands in for the class the .NET 8 Windows Forms templates generate.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    /// <summary>
    /// Mono's Windows Forms (6.8) has no per-monitor DPI: Control.DeviceDpi, LogicalToDeviceUnits
    /// and Form.DpiChanged are missing, and every window is laid out at 96 DPI. The real members are
    /// reached only from methods that Mono never compiles.
    /// </summary>
    internal static class DeviceDpiCompat
    {
        private static readonly bool Missing = typeof(Control).GetProperty("DeviceDpi") is null;

        internal static int DeviceDpi(Control control) => Missing ? 96 : RealDeviceDpi(control);

        internal static int LogicalToDeviceUnits(Control control, int value) => Missing ? value : RealLogicalToDeviceUnits(control, value);

        internal static void OnDpiChanged(Form form, Action handler)
        {
            if (!Missing) SubscribeDpiChanged(form, handler);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int RealDeviceDpi(Control control) => control.DeviceDpi;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int RealLogicalToDeviceUnits(Control control, int value) => control.LogicalToDeviceUnits(value);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SubscribeDpiChanged(Form form, Action handler) => form.DpiChanged += (_, _) => handler();
    }

    internal static class NetFrameworkCompat
    {
        private static readonly ConcurrentDictionary<(Type, string), Regex> Regexes = new();
        private static readonly ConditionalWeakTable<TextBox, CueBanner> Placeholders = new();

        /// <summary>
        /// Body of a [GeneratedRegex] partial method: the regex is built once from the pattern and
        /// options of the calling method's own attribute, so no pattern is written twice.
        /// </summary>
        internal static Regex GeneratedRegex(Type owner, [CallerMemberName] string method = "") =>
            Regexes.GetOrAdd((owner, method), key =>
            {
                var attribute = key.Item1.GetMethod(key.Item2, BindingFlags.NonPublic | BindingFlags.Static)!
                    .GetCustomAttribute<GeneratedRegexAttribute>()!;
                return new Regex(attribute.Pattern, attribute.Options);
            });

        public static string Replace(this string text, string oldValue, string newValue, StringComparison comparison)
        {
            var result = new StringBuilder();
            int start = 0, index;
            while ((index = text.IndexOf(oldValue, start, comparison)) >= 0)
            {
                result.Append(text, start, index - start).Append(newValue);
                start = index + oldValue.Length;
            }
            return result.Append(text, start, text.Length - start).ToString();
        }

        extension(Path)
        {
            public static string GetFullPath(string path, string basePath) => Path.GetFullPath(Path.Combine(basePath, path));
        }

        /// <summary>
        /// net48 carries no status on the exception, so the status travels in its Data.
        /// </summary>
        extension(HttpRequestException exception)
        {
            public HttpStatusCode? StatusCode
            {
                get => exception.Data["StatusCode"] as HttpStatusCode?;
                set => exception.Data["StatusCode"] = value;
            }
        }

        extension(TextBox textBox)
        {
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(textBox, out var cue) ? cue.Text : string.Empty;
                set
                {
                    Placeholders.GetValue(textBox, box => new CueBanner(box)).Text = value;
                    textBox.Invalidate();
                }
            }
        }

        /// <summary>
        /// Draws the placeholder after the box paints itself, while it is empty and unfocused, as
        /// .NET 8 does. Listening to the box's own window works on Windows and under Mono alike.
        /// </summary>
        private sealed class CueBanner : NativeWindow
        {
            private readonly TextBox _box;
            internal string Text = string.Empty;

            internal CueBanner(TextBox box)
            {
                _box = box;
                box.HandleCreated += (_, _) => AssignHandle(box.Handle);
                box.HandleDestroyed += (_, _) => ReleaseHandle();
                if (box.IsHandleCreated) AssignHandle(box.Handle);
            }

            protected override void WndProc(ref Message m)
            {
                base.WndProc(ref m);
                if (m.Msg != 0xF || _box.TextLength != 0 || _box.Focused || Text.Length == 0) return;
                using var graphics = _box.CreateGraphics();
                TextRenderer.DrawText(graphics, Text, _box.Font, _box.ClientRectangle, Controls.StudioTheme.Muted,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            }
        }
    }
}

namespace System.Text.RegularExpressions
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None) : Attribute
    {
        public string Pattern { get; } = pattern;
        public RegexOptions Options { get; } = options;
    }
}

namespace ALVELIO.Informes.Lanzador.Services
{
    public sealed partial class CatalogUpdateService
    {
        private static partial Regex SafeIdRegex() => NetFrameworkCompat.GeneratedRegex(typeof(CatalogUpdateService));
        private static partial Regex ParameterRegex() => NetFrameworkCompat.GeneratedRegex(typeof(CatalogUpdateService));
        private static partial Regex FieldRegex() => NetFrameworkCompat.GeneratedRegex(typeof(CatalogUpdateService));
        private static partial Regex SafeCatalogFolderRegex() => NetFrameworkCompat.GeneratedRegex(typeof(CatalogUpdateService));
    }

    public static partial class SqlSafetyValidator
    {
        private static partial Regex ForbiddenSqlRegex() => NetFrameworkCompat.GeneratedRegex(typeof(SqlSafetyValidator));
        private static partial Regex FromSubqueryRegex() => NetFrameworkCompat.GeneratedRegex(typeof(SqlSafetyValidator));
        private static partial Regex TableValuedFunctionRegex() => NetFrameworkCompat.GeneratedRegex(typeof(SqlSafetyValidator));
    }
}
