/*
 * Plays the credits by scrolling a scrollbar from 1 to 0 at a rate tied to content height, then
 * returns to the title screen. Any player's UIEnter press skips straight to the title screen.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class CreditsScreen : MonoBehaviour {

    public Scrollbar scrollbar;
    public RectTransform creditsContent;

    public float scrollRate = 400f;

    // Use this for initialization
    IEnumerator Start () {
        scrollbar.value = 1f;

        if(MusicManager.Instance != null){
            MusicManager.Instance.NewMissionMusic(null);
        }

        // Realtime waits and unscaledDeltaTime keep the scroll running even when Time.timeScale is
        // zero.
        yield return new WaitForSecondsRealtime(2f);

        float contentSize = creditsContent.sizeDelta.y;
        // The duration scales with content height, so taller credits take longer. For example,
        // 2000 units at a scrollRate of 400 gives 5 seconds, and timer gains unscaledDeltaTime/5
        // each frame until it reaches 1.
        float scrollDuration = contentSize / scrollRate;
        float timer = 0f;
        while(timer < 1f){
            timer += Time.unscaledDeltaTime / scrollDuration;
            scrollbar.value = Mathf.Lerp(1f, 0f, timer);
            yield return null;
        }

        yield return new WaitForSecondsRealtime(2f);

        SceneLoadManager.Instance.LoadScene(SceneLoadManager.SceneType.TitleScreen);
    }

    void Skip(){
        // Stops the scroll coroutine so its own LoadScene at the end does not run as well.
        StopAllCoroutines();
        SceneLoadManager.Instance.LoadScene(SceneLoadManager.SceneType.TitleScreen);
    }

    void Update(){
        if(PlayerManager.Instance){
            for(int i = 0; i < PlayerManager.Instance.AllPlayers().Length; i++){
                Rewired.Player player = PlayerManager.Instance.GetPlayer(i);
                if(player != null && player.GetButtonDown("UIEnter")){
                    Skip();
                }
            }
        }
    }

}
