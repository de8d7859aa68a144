/*
 * A camera post effect that runs the frame through postMaterial. It feeds the material an extra
 * texture, a stepped unscaled time value and a 0–1 tweak amount. ChangeShader swaps in a photo
 * filter's shader and resets the tweak. TweakFilter and SetTweak adjust it. OnRenderImage pushes
 * the values and blits every frame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
    [RequireComponent(typeof(Camera))]
    [ExecuteInEditMode]
    public class CustomPostEffects : PostEffectsBase
    {
        public Shader postShader;
        public Texture2D extraTexture;

        public Material postMaterial;

        public float filterTweak;

        float time;

        void OnEnable(){
            // Turns on the camera depth texture so the post shaders can sample depth.
            GetComponent<Camera>().depthTextureMode = DepthTextureMode.Depth;
            StartCoroutine(UpdateTime());

            if (postMaterial != null)
                postMaterial.SetTexture("_ExtraTex", extraTexture);
        }

        void OnDisable(){
            StopAllCoroutines();
        }

        IEnumerator UpdateTime(){
            while(true){
                // Time updates about 18 times a second and wraps every 100 seconds, so shaders see
                // a stepped value.
                time = Time.unscaledTime % 100f;
                yield return new WaitForSecondsRealtime(0.055f);
            }
        }

        public override bool CheckResources()
        {
            CheckSupport(true);

            // Builds postMaterial from postShader only when there is none yet, so an assigned
            // material or one carrying a filter's shader is kept.
            if (postMaterial == null)
                postMaterial = CheckShaderAndCreateMaterial(postShader, null);

            if (!isSupported)
                ReportAutoDisable();
            return isSupported;
        }

        /// <summary>
        /// Creates the material first if needed. Changing the shader resets the tweak to 0.
        /// </summary>
        public void ChangeShader(PhotoCamera.PostFilter newFilter){
            if (postMaterial == null)
                CheckResources();
            postMaterial.shader = newFilter.shader;
            filterTweak = 0f;
            //Apply extra textures to the material
            postMaterial.SetTexture("_ExtraTex", extraTexture);
        }

        public void TweakFilter(float amount){
            filterTweak += amount;
            // TweakFilter keeps the value between 0 and 1, while SetTweak stores any value
            // unclamped.
            filterTweak = Mathf.Clamp(filterTweak, 0f, 1f);
        }

        public void SetTweak(float amount){
            filterTweak = amount;
        }

        void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            if (postMaterial == null){
                if(!CheckResources()){
                    // If the effect is not supported, the frame is copied through unchanged.
                    Graphics.Blit(source, destination);
                    return;
                }
            }

            this.postMaterial.SetTexture("_ExtraTex", extraTexture);
            this.postMaterial.SetFloat("_UnscaledTime", time);
            this.postMaterial.SetFloat("_Tweak", filterTweak);
            // Also set globally so other shaders can read the same time.
            Shader.SetGlobalFloat("_UNSCALEDTIME", time);

            Graphics.Blit (source, destination, postMaterial);
        }



    }
}
