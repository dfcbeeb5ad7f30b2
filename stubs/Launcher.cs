// Stand-in for the game launcher that the setup installs: an empty window that says what it is.
using System.Windows.Forms;

static class Launcher {
    static void Main() {
        Application.Run(new Form { Text = "Raldelix Games", Controls = { new Label { Text = "Launcher de prueba (sustituto del launcher real).", Dock = DockStyle.Fill } } });
    }
}
