using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALVELIO.Informes.Lanzador.Tests.Support;

/// <summary>
/// Runs Windows Forms code as the program does: on one STA thread that pumps messages. It is the
/// same thread for every test, because Mono's WindowsFormsSynchronizationContext posts through a
/// control made on the first UI thread, so awaits in the forms resume only there.
/// </summary>
internal static class Ui
{
    private static readonly BlockingCollection<Action> Work = [];

    static Ui()
    {
        // Mono's file dialogs open on the desktop folder and stop on a message box where there is
        // none, as on a CI machine.
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.GetTempPath());
        var thread = new Thread(() =>
        {
            foreach (var work in Work.GetConsumingEnumerable()) work();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { body(); }
            catch (Exception exception) { error = exception; }
            finally
            {
                foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) form.Dispose();
                done.Set();
            }
        });
        if (!done.Wait(TimeSpan.FromMinutes(3))) throw new TimeoutException("La prueba de interfaz no ha terminado.");
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    public static void WaitUntil(Func<bool> condition, int timeoutMilliseconds = 30_000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > timeoutMilliseconds) throw new TimeoutException("La condición esperada no se ha cumplido.");
            Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    public static void SetField(object owner, string name, object value) =>
        owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(owner, value);

    public static object? Call(object owner, string name, params object?[] arguments) =>
        owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(owner, arguments);

    public static IEnumerable<T> Descendants<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(child => (child is T match ? [match] : Array.Empty<T>()).Concat(Descendants<T>(child)));

    public static T Button<T>(Control root, string text) where T : Button =>
        Descendants<T>(root).Single(button => button.Text == text);
}

/// <summary>
/// Answers the modal windows the code under test opens, from a timer that also ticks inside their
/// modal loops. Message boxes are recorded and answered by <see cref="Answer"/>; other dialogs go
/// to the handlers registered with <see cref="On{T}"/>, each used once, in order.
/// </summary>
internal sealed class Dialogs : IDisposable
{
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 25 };
    private readonly HashSet<Form> _handled = [];
    private readonly List<(Type Type, Action<object> Handle)> _handlers = [];

    private Exception? _failure;

    public Dialogs()
    {
        _timer.Tick += (_, _) => AnswerOpenDialogs();
        _timer.Start();
    }

    /// <summary>Caption and text of each message box, as "caption: text".</summary>
    public List<string> Messages { get; } = [];

    /// <summary>Yes/No boxes are answered No, other boxes OK, unless the test says otherwise.</summary>
    public Func<string, DialogResult>? Answer { get; set; }

    /// <summary>A form or dialog of type T, handled when it opens; File answers a file dialog (Open or Save) with a path.</summary>
    public Dialogs On<T>(Action<T> handle)
    {
        _handlers.Add((typeof(T), target => handle((T)target)));
        return this;
    }

    public Dialogs File(string path) => On<FileDialog>(dialog =>
    {
        // Mono declares the field on FileDialog itself, not on the Open or Save dialog.
        ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(dialog)!).Text = path;
        typeof(FileDialog).GetMethod("OnClickOpenSaveButton", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(dialog, [dialog, EventArgs.Empty]);
    });

    public string Last => Messages.Count == 0 ? string.Empty : Messages[^1];

    private void AnswerOpenDialogs()
    {
        foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
        {
            if (!form.Modal || !form.Visible || !_handled.Add(form)) continue;
            if (form.GetType().Name == "MessageBoxForm")
            {
                var text = Ui.Field<string>(form, "msgbox_text");
                Messages.Add(form.Text + ": " + text);
                var buttons = Ui.Field<MessageBoxButtons>(form, "msgbox_buttons");
                form.DialogResult = Answer?.Invoke(text) ?? (buttons == MessageBoxButtons.YesNo ? DialogResult.No : DialogResult.OK);
                continue;
            }
            object target = form.GetType().Name == "DialogForm" ? Ui.Field<CommonDialog>(form, "owner") : form;
            var index = _handlers.FindIndex(handler => handler.Type.IsInstanceOfType(target));
            if (index < 0)
            {
                // Throwing here would end in the runtime's own error dialog, so the test sees it.
                Messages.Add("Diálogo no esperado: " + form.Text);
                form.DialogResult = DialogResult.Cancel;
                continue;
            }
            var (_, handle) = _handlers[index];
            _handlers.RemoveAt(index);
            // Posted, so this timer keeps answering the dialogs the handler itself opens; a failure
            // closes the dialog and is thrown again when the test disposes this.
            form.BeginInvoke(new Action(() =>
            {
                try { handle(target); }
                catch (Exception exception)
                {
                    _failure ??= exception;
                    form.DialogResult = DialogResult.Cancel;
                }
            }));
        }
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Dispose();
        if (_failure is not null) ExceptionDispatchInfo.Capture(_failure).Throw();
    }
}
