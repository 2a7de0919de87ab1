// Stand-in for the Windows API (Windows.Foundation): the event delegate type SmtcService's
// handlers use. Compiled only into BrineRia.Platform's net10.0 build, which has no Windows SDK.
namespace Windows.Foundation;

public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
