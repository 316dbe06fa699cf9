namespace P5RAccessInstaller;

/// <summary>What the engine can ask the person using it: a way to say things, to report progress, to ask a yes/no question, a message box and a file dialog.</summary>
public interface IUserInteraction
{
    void Log(string line);
    void Progress(string what, int percent);
    bool AskYesNo(string title, string question);
    void Error(string title, string message);
    string? BrowseForFile(string title, string filter);
}
