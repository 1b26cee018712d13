/*
 * PARTIAL FORM: patch classes that their own issues fill.
 */
namespace DSP_Speed_and_Consumption_Tweaks.Patches
{
    public static class MechaPatches { }
    public static class ExtraDFRelayComponentPatches { }
    public static class ExtraDFTinderComponentPatch { }
    public static class ExtraDysonSphere { }
    public static class ExtraStarSimulator { }
}
