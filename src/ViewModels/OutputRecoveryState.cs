/*
 * Output recovery status: none, in progress, or failed.
 */
namespace StreamMixDisplay.ViewModels;

public enum OutputRecoveryState
{
    None,
    Recovering,
    Failed
}
