/*
 * Names three post-extraction choices: Close, OpenFolder and Run.
 */
namespace PelnoTro.Desktop;

public enum AfterExtractChoice
{
    Close,
    OpenFolder,
    Run,
}
