/*
 * Feature wrapper that calls CharacterSkinningRuntime.Enable when switched on and Disable when
 * switched off; the runtime holds the skinning changes, and this class does no per-tick work.
 */
using TelvaRen.Runtime.Performance;

namespace TelvaRen.Features.Performance
{
    public sealed class SimplifiedCharacterSkinning : Core.Feature
    {
        public SimplifiedCharacterSkinning()
        {
            Name = "Simplified Character Skinning";
            Description = "Limits character meshes to two bone influences per vertex. This can improve crowded-scene rendering but may make shoulders and hips look slightly less smooth.";
        }

        protected override void OnEnable()
        {
            CharacterSkinningRuntime.Enable();
        }

        protected override void OnDisable()
        {
            CharacterSkinningRuntime.Disable();
        }
    }
}
