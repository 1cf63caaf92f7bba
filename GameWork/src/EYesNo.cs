/*
 * Two-valued yes/no choice, where No is 0 and Yes is 1.
 */
namespace GameWork
{
    public enum EYesNo
    {
        No,
        Yes        
    }
}
