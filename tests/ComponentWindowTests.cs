/*
 * Runs ComponentWindow for one package on its own STA thread against a Loopback server, then reads
 * the status label and button text until the button shows its close caption. One test has the
 * server declare one byte more than the package expects and expects the failure status. The other
 * presses the button during a stalled download and expects the cancelled status.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Needs an X display: run the tests under xvfb-run.
public class ComponentWindowTests {
    /// <summary>Shows the window on its own UI thread, calls <paramref name="during"/> with it, waits
    /// for the final status, then presses Close; returns the status and the button's text.</summary>
    private static string[] Show(ComponentPackage package, Action<ComponentWindow> during) {
        ComponentWindow window = null;
        var shown = new ManualResetEvent(false);
        // Application.Run blocks this thread until the window closes, which is why the test waits
        // on Join after pressing Close.
        var ui = new Thread(delegate() { window = new ComponentWindow(new List<ComponentPackage> { package }); window.Shown += delegate { shown.Set(); }; Application.Run(window); });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(shown.WaitOne(30000));
        during(window);
        string[] texts = null;
        // Polls every 100 ms for at most 300 rounds, about 30 seconds, reading Controls[0] and
        // Controls[2] through Invoke because the window belongs to the UI thread.
        for (int i = 0; i < 300 && (texts == null || texts[1] != "Закрыть"); i++) {
            Thread.Sleep(100);
            texts = (string[])window.Invoke(new Func<string[]>(() => new[] { window.Controls[0].Text, window.Controls[2].Text }));
        }
        window.Invoke(new Action(() => ((Button)window.Controls[2]).PerformClick()));
        Assert.True(ui.Join(30000));
        return texts;
    }

    [Fact]
    public void WrongLengthEndsWithTheFailureStatus() {
        byte[] body = new byte[1000];
        using (var server = new Loopback(body, body.Length + 1, false))
            Assert.Equal(new[] { "Не удалось установить: Visual C++. Повторить можно в настройках лаунчера", "Закрыть" }, Show(server.Package(body, body.Length), window => { }));
    }

    [Fact]
    public void CancelDuringADownloadEndsWithTheCancelledStatus() {
        byte[] body = new byte[1000];
        using (var server = new Loopback(body, body.Length, true))
            Assert.Equal(new[] { "Установка компонентов отменена. Лаунчер установлен", "Закрыть" }, Show(server.Package(body, body.Length), window => {
                Assert.True(server.Sending.WaitOne(30000));
                // The pause leaves the download running past its first byte before the button is
                // pressed.
                Thread.Sleep(500);
                window.Invoke(new Action(() => ((Button)window.Controls[2]).PerformClick()));
            }));
    }
}
