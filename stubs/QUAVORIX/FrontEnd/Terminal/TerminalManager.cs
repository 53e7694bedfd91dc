// Stand-in for the host program's remote-terminal manager (QUAVORIX.FrontEnd.Terminal): the terminal's screen size.
namespace QUAVORIX.FrontEnd.Terminal
{
	public static class TerminalManager
	{
		/// <summary>Screen width of the remote terminal, in pixels.</summary>
		public static int Width { get; set; } = 800;

		/// <summary>Screen height of the remote terminal, in pixels.</summary>
		public static int Height { get; set; } = 600;
	}
}
