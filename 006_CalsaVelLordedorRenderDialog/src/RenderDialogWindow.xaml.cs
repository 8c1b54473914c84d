/*
 * The render dialog window. The render button validates the settings, starts the render and
 * closes the dialog; a refused validation keeps it open.
 */
using System.Windows;

namespace CalsaVel.Lordedor.RenderDialog
{
    public partial class RenderDialogWindow : Window
    {
        private readonly RenderDialogController _controller;

        public RenderDialogWindow(RenderDialogController controller)
        {
            _controller = controller;
            DataContext = controller;
            InitializeComponent();
            m_TemplatePanel.InjectController(controller);
        }

        private void Render_Click(object sender, RoutedEventArgs e)
        {
            if (_controller.Render())
                DialogResult = true;
        }
    }
}
