/*
 * Declares an empty public class JitSetting with no members.
 */
namespace LorreZo.Control
{
    public class JitSetting
    {
    }
}
