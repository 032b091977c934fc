/*
 * Plays a reveal animation from a storyboard cloned once per control; each call and unloading
 * first remove the previous run, so with motion off the control stays unanimated.
 */
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace DalvaRo.Desktop;

public partial class CompletionMedallion : UserControl
{
    private Storyboard? reveal;

    public CompletionMedallion()
    {
        InitializeComponent();
        Unloaded += (_, _) => reveal?.Remove(this);
    }

    public void Reveal(bool motionEnabled)
    {
        reveal?.Remove(this);
        if (!motionEnabled)
        {
            return;
        }

        reveal ??= ((Storyboard)Resources["Reveal"]).Clone();
        reveal.Begin(this, isControllable: true);
    }
}
