// Stand-in for Unity Standard Assets' image effect base (UnityStandardAssets.ImageEffects.PostEffectsBase):
// every effect and shader counts as supported here.
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
    public class PostEffectsBase : MonoBehaviour
    {
        protected bool isSupported = true;

        protected Material CheckShaderAndCreateMaterial(Shader s, Material m2Create)
        {
            if (!s)
            {
                Debug.Log("Missing shader in " + ToString());
                enabled = false;
                return null;
            }
            if (m2Create && m2Create.shader == s) return m2Create;
            return new Material(s);
        }

        void OnEnable() { isSupported = true; }

        protected void Start() { CheckResources(); }

        public virtual bool CheckResources()
        {
            Debug.LogWarning("CheckResources () for " + ToString() + " should be overwritten.");
            return isSupported;
        }

        /// <summary>
        /// Always true here; the Standard Assets version returns false and disables the effect
        /// where image effects or depth textures are unsupported.
        /// </summary>
        protected bool CheckSupport(bool needDepth)
        {
            isSupported = true;
            if (needDepth) GetComponent<Camera>().depthTextureMode |= DepthTextureMode.Depth;
            return true;
        }

        protected void ReportAutoDisable()
        {
            Debug.LogWarning("The image effect " + ToString() + " has been disabled as it's not supported on the current platform.");
        }
    }
}
