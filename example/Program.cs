using System;

var game = new Example.Game();
// The end of input closes the game as quit does.
while (game.Run(Console.ReadLine() ?? "quit"))
{
}
