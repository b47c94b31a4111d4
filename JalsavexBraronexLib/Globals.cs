/*
 * Holds the library-wide log source name as a static string.
 */
namespace Jalsavex.BraronexLib
{
  class Globals
  {
    public Globals() { }
    public static string LogSource = "Braronex Library";
  }
}
