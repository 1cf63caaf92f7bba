/*
 * Chooses between prompting once or once per auto-placed item.
 */
namespace Inversion2D.UI
{
    public enum EAutoPromptFrequency
    {
        Once,
        ForEveryAutoplacedItem
    }
}
