/*
 * Shows a time split into minutes and seconds, on two labels and two radial fills: the inner fill
 * tracks the seconds within the current minute and the outer fill the position within the current
 * hour. Setting TotalSeconds updates the fields and visuals together, while writing the public
 * fields directly updates neither label nor fill.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RadialBarChart : MonoBehaviour
{
    [SerializeField] TextMeshProUGUI secondsLabel;
    [SerializeField] TextMeshProUGUI minutesLabel;

    [SerializeField] Image progressOuter;
    [SerializeField] Image progressInner;

    public float seconds = 0;
    public int minutes = 0;

    public float TotalSeconds
    {
        get
        {
            return ((minutes * 60) + seconds);
        }
        set
        {
            // Example: 125.5 gives minutes 2 and seconds 5.5, inner fill 5.5/60 and outer fill
            // (125.5/3600) % 1, about 0.035.
            minutes = ((int)value / 60);
            seconds = (value - (minutes * 60));
            minutesLabel.text = minutes.ToString();
            secondsLabel.text = seconds.ToString("00");
            progressInner.fillAmount = seconds / 60f;
            progressOuter.fillAmount = (value / 3600) % 1;
        }

    }

    public void ClearTime()
    {
        seconds = 0;
        minutes = 0;
        minutesLabel.text = "0";
        secondsLabel.text = "00";
        progressInner.fillAmount = 0;
        progressOuter.fillAmount = 0;
    }
}
