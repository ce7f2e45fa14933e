/*
 * Entry point: creates the game, runs its loop until it exits, then disposes it.
 */
namespace StackGame
{
    public static class Program
    {
        public static void Main()
        {
            using (StackGame game = new StackGame())
            {
                game.Run();
            }
        }
    }
}
