/*
 * Serializable pair of an affix id and its rolled numeric value.
 */
namespace Talsaro
{
    [System.Serializable] public class AffixRoll { public string id; public float value; }
}
