// Declares the namespace that ListCommand.cs imports; it holds no types.
namespace KopioRapido.CLI.Helpers
{
}
