/*
 * Declares shared enumerations for credits, tool modes, selection actions, translation targets,
 * settings sections, export formats, processing activities and step states, plus a store for byte
 * arrays read, written and deleted by name.
 */
namespace Solrito.Core;

public enum CreditState { Unlimited, Left, Uses, Needs, NoneLeft }

public interface ISecretStore
{
    byte[] Read(string name);
    void Write(string name, byte[] data);
    void Delete(string name);
}

public enum ToolMode { Detector, Humanizer }

public enum SelectionAction { Detect, Humanize, TranslateEn, TranslateUk }

public enum TranslationLanguage { En, Uk }

/// <summary>The sections of the settings view.</summary>
public enum SettingsPane { General, Account, MyStyle, Privacy, About }

public enum ExportFormat { Docx, Pdf }

public enum ProcessingActivity { Detector, Humanizer, Recognition }

public enum WorkStepState { Waiting, Active, Complete }
