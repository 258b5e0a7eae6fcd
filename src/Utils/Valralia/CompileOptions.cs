/*
 * Enums for choosing a compile source and an output kind, numbered from 0.
 */
namespace Utils.Valralia
{
    public enum CompileFrom
    {
        Sources = 0,
        Files = 1,
        SpecifiedDirectory = 2
    }

    public enum Target
    {
        winexe = 0,
        exe = 1,
        library = 2
    }
}
