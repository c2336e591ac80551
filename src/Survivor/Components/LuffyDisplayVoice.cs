using LuffyMod.Modules;
using UnityEngine;

namespace LuffyMod.Survivor.Components
{
    // Luffy's intro line on the character-select display: played when the display shows
    // (no distance fade, the camera sits right at the display) and faded out when it goes.
    public class LuffyDisplayVoice : MonoBehaviour
    {
        private LuffyAudio.Voice voice;

        private void OnEnable()
        {
            voice = LuffyAudio.Play("intro", transform.position, false);
        }

        private void OnDisable()
        {
            LuffyAudio.Stop(voice, 0.3f);
        }
    }
}
