/*
 * Concrete themes, plus an appearance mode that also allows System.
 */
namespace Garrotix.Theme;

public enum AppTheme { Light, Dark }

public enum AppearanceMode { Light, Dark, System }
