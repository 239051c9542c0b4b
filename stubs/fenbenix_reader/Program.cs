// Stand-in for the FenbeNix reader, another program that the installer delivers: it only shows that it started, and where.
using System;
using System.Windows.Forms;

static class Reader {
    [STAThread]
    static void Main() { MessageBox.Show("Lecteur FenbeNix (substitut) démarré depuis :\r\n" + Environment.CurrentDirectory, "FenbeNix"); }
}
