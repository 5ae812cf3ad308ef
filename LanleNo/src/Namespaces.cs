// NewSolvavioEditControl.Export.cs writes UIBase.ApplicationConfiguration... under `using Braderio;`,
// which imports no namespaces; this alias makes UIBase name the Braderio.UIBase namespace.
global using UIBase = Braderio.UIBase;

// Namespaces that NewSolvavioEditControl.Obfuscations.cs imports but that hold nothing the program uses.
namespace Braderio.Core.Application.Licensing { }
namespace Braderio.Core.Application.Outcomes.API { }
namespace Braderio.Core.Application.Configuration { }
namespace Braderio.UIControlsBase.General { }

// The wizard's style page imports this one from another assembly, where a namespace exists only
// through a type in it.
namespace LanleNo.PreferenceConstants { internal static class NamespaceMarker { } }
