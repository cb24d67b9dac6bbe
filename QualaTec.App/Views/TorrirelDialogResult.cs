/*
 * Results a dialog can report: None, Primary or Secondary.
 */
namespace QualaTec.App.Views;

public enum TorrirelDialogResult
{
    None,
    Primary,
    Secondary,
}
