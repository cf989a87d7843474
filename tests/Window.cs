/*
 * Wraps a MainForm for tests and reaches its private fields and methods by name through
 * reflection; an unknown name fails with a NullReferenceException. Tests run one at a time because
 * they share environment variables and the clipboard.
 */
using System.Reflection;
using DalleTro;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests;

/// <summary>
/// The main window as the program makes it, with its private handlers reached by reflection.
/// </summary>
internal sealed class Window : IDisposable
{
    public readonly MainForm Form = new();

    public DataGridView Grid => Get<DataGridView>("_grid");

    public Label Status => Get<Label>("_lblStatus");

    public Panel Question => Get<Panel>("_questionPanel");

    public void Call(string method, params object[] arguments) =>
        typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Form, arguments);

    public void Click(string button) => Get<Button>(button).PerformClick();

    /// <summary>
    /// Empty cells come back as null, not as an empty string.
    /// </summary>
    public string[] Column(string name) =>
        Grid.Rows.Cast<DataGridViewRow>().Select(row => row.Cells[name].Value?.ToString()).ToArray();

    public void Dispose() => Form.Dispose();

    public T Get<T>(string field) =>
        (T)typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Form);
}
