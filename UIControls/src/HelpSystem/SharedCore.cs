// frmCustomTooltip.cs imports this namespace; APICore, which it uses, is in Braderio.UIBase.
namespace Braderio.SharedCore
{
}
