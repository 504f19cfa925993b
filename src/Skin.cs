/*
 * Declares Skin, the named visual styles used by the program's controls.
 */
namespace BradeZo
{
    internal enum Skin { Primary, Discord, Ghost, Danger, Nav, Win, User, Link }
}
