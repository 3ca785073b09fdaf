namespace DorvoNix.LocalEngine;

/// <summary>
/// The status window: the conversion service's health and a button that restarts it. Closing it
/// only hides it; the application disposes it on quit.
/// </summary>
internal sealed class EngineStatusForm : Form
{
    private readonly HelperManager _helper;
    private readonly Label _status;
    private readonly Button _restart;

    public EngineStatusForm(HelperManager helper, Icon icon)
    {
        _helper = helper;
        Text = "DorvoNix Local Engine";
        Icon = icon;
        BackColor = Brand.Background;
        ForeColor = Brand.Text;
        Font = Brand.Font(10f, FontStyle.Regular);
        ClientSize = new Size(380, 130);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        _status = new Label { AutoSize = true, Location = new Point(20, 24) };
        _restart = new Button { Text = "Restart conversion service", AutoSize = true, Location = new Point(20, 70), BackColor = Brand.Primary, ForeColor = Color.White };
        _restart.Click += async (_, _) => await RestartEngineAsync();
        Controls.Add(_status);
        Controls.Add(_restart);
        UpdateHealth(EngineHealth.Offline("Starting"));
    }

    public void UpdateHealth(EngineHealth health)
    {
        _status.Text = "Conversion service: " + health.Status;
        _status.ForeColor = health.Ok ? Brand.Primary : Brand.Muted;
    }

    public async Task RestartEngineAsync()
    {
        _restart.Enabled = false;
        UpdateHealth(EngineHealth.Offline("Starting"));
        try
        {
            UpdateHealth(await _helper.RestartAsync());
        }
        catch (Exception ex)
        {
            // A failed restart is logged and shown, not thrown out of the menu's or button's handler.
            LocalEngineApplication.WriteStartupError(_helper.Root, ex);
            UpdateHealth(EngineHealth.Offline("Needs attention"));
        }
        finally
        {
            _restart.Enabled = true;
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }

        base.OnFormClosing(e);
    }
}
