/*
 * Unity component whose Awake, Start, Update and LateUpdate bodies are all empty, so it does no
 * work per frame.
 */
using UnityEngine;

namespace DSP_Speed_and_Consumption_Tweaks.MonoBehaviours
{
    internal class DSP_Speed_and_Consumption_TweaksComponent : MonoBehaviour
    {

        public void Awake()
        {
        }

        public void Start()
        {
        }

        public void Update()
        {

        }

        public void LateUpdate()
        {
        }
    }
}
