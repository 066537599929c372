/*
 * Names which of four setup actions a run takes, including refusal.
 */
namespace Pelvotec.Core.Install;

public enum SetupMode
{
    Install,
    Update,
    Uninstall,
    Refuse,
}
