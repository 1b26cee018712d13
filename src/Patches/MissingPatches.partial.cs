/*
 * PARTIAL FORM: patch classes that their own issues fill.
 */
namespace DSP_Speed_and_Consumption_Tweaks.Patches
{
}
