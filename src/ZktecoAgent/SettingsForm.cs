// PLACEHOLDER — replaced by the SettingsForm work.
namespace ZktecoAgent;

public sealed class SettingsForm : Form
{
    public SettingsForm(AgentConfig config, SyncEngine syncEngine) { }
    public event Action? ExitRequested;
}
