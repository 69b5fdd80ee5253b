/*
 * Shows a window bound to a ProgressValue and closes it once the work is marked complete; calls
 * from other threads are first re-posted to the dispatcher. Percentage reaching exactly 100 sets
 * WorkCompleted, and that change triggers the close.
 */
namespace Cyvanix.Client.Win.Controls
{
    using System.Windows;
    using System.Windows.Media.Animation;
    using System.Windows.Threading;

    public static class ProgressBar
    {
        public static void ShowProgress(ProgressValue progressValue)
        {
            if (App.Current.RequiresDispatcher())
            {
                App.Current.Dispatcher.BeginInvoke(() => ProgressBar.ShowProgress(progressValue));
            }
            else
            {
                var pbw = new ProgressBarWindow { DataContext = progressValue };
                pbw.Show();

                // The handler stays subscribed after the window closes; nulling pbw turns later
                // notifications into no-ops.
                progressValue.PropertyChanged +=
                    (a, e) =>
                        {
                            switch (e.PropertyName)
                            {
                                case "Percentage":
                                    if (progressValue.Percentage == 100)
                                        progressValue.WorkCompleted = true;
                                    break;
                                case "WorkCompleted":
                                    if (progressValue.WorkCompleted && pbw != null)
                                        App.Current.Dispatcher.BeginInvoke(
                                            () =>
                                                {
                                                    if (progressValue.WorkCompleted && pbw != null)  // повторная проверка в UI потоке
                                                    {
                                                        pbw.Close();
                                                        // Prevents a second close when WorkCompleted is
                                                        // raised again.
                                                        pbw = null;
                                                    }
                                                });
                                    break;
                            }
                        };
            }
        }
    }

}
