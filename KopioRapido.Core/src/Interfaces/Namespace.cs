// Declares the namespace that MetadataIndexer.cs imports; it holds no types.
namespace KopioRapido.Core.Interfaces
{
}
