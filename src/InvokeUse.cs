/*
 * Holds the main form so other code can reach it later.
 */
namespace PcLancher;

internal class InvokeUse
{
    private readonly Form1 _mainForm;

    public InvokeUse(Form1 mainForm) => _mainForm = mainForm;

    public Form1 GetForm1() => _mainForm;
}
