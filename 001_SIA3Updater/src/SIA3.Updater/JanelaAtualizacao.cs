/*
 * Draws the progress window shown while SIA is updated and changes it only when its two public
 * methods are called. The constructor builds a fixed vertical stack: the logo-and-title header,
 * the step text, the bar, a hidden detail line and a hidden close button. DefinirPasso updates the
 * step text and bar during the work. MostrarErro turns the same window into an error screen. Both
 * touch WPF controls, so callers on other threads must go through the window's Dispatcher, as Main
 * does with Invoke.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SIA3.Updater;

/// <summary>
/// A janela que aparece enquanto o SIA está sendo atualizado: sem chrome do
/// Windows, no tema escuro, com a etapa atual e uma barra de progresso.
/// Quem de fato faz o trabalho avisa o progresso por um Action<> e esta
/// janela só desenha.
/// </summary>
public sealed class JanelaAtualizacao : Window
{
    /// <summary>
    /// Parses a hex colour into a solid brush and freezes it. A frozen brush cannot change, so one
    /// static instance can be shared by every window and used from any thread.
    /// </summary>
    static Brush Congelar(string hex)
    {
        var pincel = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        pincel.Freeze();
        return pincel;
    }

    private static readonly Brush Fundo    = Congelar("#0B0B12");
    private static readonly Brush Superf   = Congelar("#16161F");
    private static readonly Brush Borda    = Congelar("#23232F");
    private static readonly Brush Texto    = Congelar("#ECECF4");
    private static readonly Brush TextoSuave = Congelar("#9A9AB2");
    private static readonly Brush Acento   = Congelar("#7C6CFF");
    private static readonly Brush Perigo   = Congelar("#E23B3B");
    private static readonly Brush Trilho   = Congelar("#2A2A3A");

    /// <summary>
    /// Kept as fields because DefinirPasso and MostrarErro change these controls after the
    /// constructor has built them.
    /// </summary>
    private readonly TextBlock _subtitulo;
    private readonly TextBlock _etapa;
    private readonly TextBlock _detalhe;
    private readonly ProgressBar _barra;
    private readonly Button _fechar;
    private readonly StackPanel _corpo;

    public JanelaAtualizacao()
    {
        Title = "Atualizando o SIA";
        Width = 460;
        // The height follows the content, so the window grows when MostrarErro reveals the detail
        // line and button, and shrinks when it hides the bar.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        Background = Fundo;
        ShowInTaskbar = true;
        Topmost = true;
        // With WindowStyle.None there is no title bar to drag, so a left click anywhere moves the
        // window. DragMove throws unless the left button is down, hence the check.
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        };

        // Não aparece fechar/minimizar — a atualização não deve ser interrompida
        // nem deixada de lado no meio do caminho.
        var raiz = new Border
        {
            BorderBrush = Borda,
            BorderThickness = new Thickness(1),
            Background = Fundo,
            Padding = new Thickness(26, 24, 26, 22),
        };

        _corpo = new StackPanel();
        raiz.Child = _corpo;
        Content = raiz;

        // Cabeçalho com o logo e o título do programa.
        var cabecalho = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 22) };
        var logo = CarregarLogo();
        if (logo is not null)
        {
            cabecalho.Children.Add(new Image
            {
                Source = logo,
                Width = 40,
                Height = 40,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0),
            });
        }
        var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        textos.Children.Add(new TextBlock
        {
            Text = "Atualizando o SIA",
            Foreground = Texto,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
        });
        textos.Children.Add(_subtitulo = new TextBlock
        {
            Text = "Não feche esta janela.",
            Foreground = TextoSuave,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12,
            Margin = new Thickness(0, 2, 0, 0),
        });
        cabecalho.Children.Add(textos);
        _corpo.Children.Add(cabecalho);

        _etapa = new TextBlock
        {
            Text = "Preparando",
            Foreground = Texto,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        };
        _corpo.Children.Add(_etapa);

        // The 0–1 range matches the progress values DefinirPasso accepts. The bar starts
        // indeterminate until the first call with a non-negative value.
        _barra = new ProgressBar
        {
            Height = 6,
            Minimum = 0,
            Maximum = 1,
            IsIndeterminate = true,
            Foreground = Acento,
            Background = Trilho,
            BorderThickness = new Thickness(0),
            Template = TemplateDaBarra(),
        };
        _corpo.Children.Add(_barra);

        _detalhe = new TextBlock
        {
            Foreground = TextoSuave,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 14, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        _corpo.Children.Add(_detalhe);

        _fechar = new Button
        {
            Content = "Fechar",
            Width = 108,
            Height = 32,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
            Visibility = Visibility.Collapsed,
            Foreground = Brushes.White,
            Background = Acento,
            BorderThickness = new Thickness(0),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13,
            Cursor = Cursors.Hand,
        };
        // Close raises the window's Closing event, so a handler there can still cancel it.
        _fechar.Click += (_, _) => Close();
        _corpo.Children.Add(_fechar);
    }

    /// <summary>Template da barra: trilho e indicador com cantos arredondados.</summary>
    private static ControlTemplate TemplateDaBarra()
    {
        // ProgressBar finds its parts by these exact names and sets PART_Indicator's width to the
        // Value fraction of PART_Track's width. Renaming either part stops the fill from following
        // Value.
        var trilho = new FrameworkElementFactory(typeof(Border), "PART_Track");
        trilho.SetValue(Border.BackgroundProperty, Trilho);
        trilho.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));

        var parte = new FrameworkElementFactory(typeof(Border), "PART_Indicator");
        parte.SetValue(Border.BackgroundProperty, Acento);
        parte.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        // Left alignment keeps the indicator anchored at the start of the track, so it grows left
        // to right instead of being centred.
        parte.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);

        var grade = new FrameworkElementFactory(typeof(Grid));
        grade.AppendChild(trilho);
        grade.AppendChild(parte);

        return new ControlTemplate(typeof(ProgressBar)) { VisualTree = grade };
    }

    /// <summary>
    /// Loads logo.png from the application's resources. OnLoad decodes the whole image during
    /// EndInit, so a missing or broken resource throws inside the try. It then returns null, and
    /// the header shows only the texts.
    /// </summary>
    private static BitmapImage? CarregarLogo()
    {
        try
        {
            var imagem = new BitmapImage();
            imagem.BeginInit();
            imagem.UriSource = new Uri("pack://application:,,,/logo.png");
            imagem.CacheOption = BitmapCacheOption.OnLoad;
            imagem.EndInit();
            imagem.Freeze();
            return imagem;
        }
        catch { return null; }
    }

    /// <summary>
    /// Atualiza o texto da etapa e a barra. O progresso vai de 0 a 1; passar
    /// um valor negativo deixa a barra indeterminada.
    /// </summary>
    public void DefinirPasso(string texto, double progresso)
    {
        _etapa.Text = texto;
        // A negative value switches the bar to indeterminate and leaves Value as it was. For
        // example, calling with -1 after 0.4 keeps 0.4 stored but hides it behind the
        // indeterminate state.
        if (progresso < 0)
        {
            _barra.IsIndeterminate = true;
            return;
        }
        _barra.IsIndeterminate = false;
        // Out-of-range values are clamped rather than rejected: 1.3 shows as a full bar and -0.0
        // as empty.
        _barra.Value = Math.Clamp(progresso, 0, 1);
    }

    /// <summary>
    /// Mostra o erro no lugar do progresso e abre o botão de fechar.
    /// </summary>
    public void MostrarErro(string mensagem, string? detalhe)
    {
        _subtitulo.Text = "A atualização não foi concluída.";
        _etapa.Text = mensagem;
        _etapa.Foreground = Perigo;
        // Collapsed removes the bar from the layout entirely, not just from view, so the error
        // message sits directly above the detail and button.
        _barra.Visibility = Visibility.Collapsed;
        // A null, empty or whitespace-only detail leaves the detail line hidden and only the
        // message is shown.
        if (!string.IsNullOrWhiteSpace(detalhe))
        {
            _detalhe.Text = detalhe;
            _detalhe.Visibility = Visibility.Visible;
        }
        _fechar.Visibility = Visibility.Visible;
        // The window stops staying above everything else so the user can switch to other windows
        // while the error stays open. The close button is now the way out.
        Topmost = false;
    }
}
