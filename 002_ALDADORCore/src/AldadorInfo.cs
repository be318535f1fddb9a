/*
 * Product constants. Version and DisplayVersion are separate literals, so a release must update
 * both to keep them matching.
 */
namespace ALDADOR.Core
{
    public static class AldadorInfo
    {
        public const string Version = "1.36"; // Versão semântica interna
        public const string DisplayVersion = "V 1.36"; // Versão formatada para UI
        public const string ProductName = "ALDADOR";
        public const string Description = "Plugin comercial para Autodesk Revit";
        public const string DevEmail = "developer@mail.example";
    }
}
