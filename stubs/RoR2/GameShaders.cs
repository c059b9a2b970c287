// Stand-in for the game's own shaders (host library not served here): the fixed list that Shader.Find and
// Addressables serve, by shader name or by address, each with the material properties it declares.
using UnityEngine;

namespace RoR2
{
    internal static class GameShaders
    {
        const string Cloud = "_TintColor _DisableRemapOn _MainTex _RemapTex _InvFade _Boost _AlphaBoost _AlphaBias _Cull _SrcBlend _DstBlend "
                           + "_InternalSimpleBlendMode _ZTest _ZWrite _VertexColorOn _VertexAlphaOn _CalcTextureAlphaOn _FresnelOn _FresnelPower";
        static readonly Shader[] All =
        {
            new Shader("Hopoo Games/Deferred/Standard", "RoR2/Base/Shaders/HGStandard.shader",
                       "_Color _MainTex _NormalStrength _NormalTex _EmTex _EmColor _EmPower _Smoothness _Cull _SpecularStrength _SpecularExponent"),
            new Shader("Hopoo Games/FX/Cloud Remap", "RoR2/Base/Shaders/HGCloudRemap.shader", Cloud),
            new Shader("Hopoo Games/FX/Cloud Remap ZBuffer", "RoR2/Base/Shaders/HGCloudRemap_ZBuffer.shader", Cloud),
        };

        internal static Shader Find(string nameOrAddress)
        {
            foreach (var s in All) if (s.name == nameOrAddress || s.address == nameOrAddress) return s;
            return null;
        }
    }
}
