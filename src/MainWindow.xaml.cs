/*
 * Provides the main window for editing a list of thin client entries loaded from saved
 * configuration, starting and stopping their processing, and showing the shared log. On load it
 * reads the configuration, starts the web server and binds the grid to the configured collection.
 * It also starts a one-second timer that refreshes the grid while running and copies the log into
 * the window. Run starts the window manager thread, then validates and starts each entry in turn.
 * Stop ends that thread, waits for it, then stops every entry.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace PrintiDTouch_TC
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Replaced in Window_Loaded by the collection held in TCConfiguration, so rows added or
        /// removed here act on that same object.
        /// </summary>
        public static ObservableCollection<ThinClient> thinClients = new ObservableCollection<ThinClient>();
        /// <summary>
        /// Set only by SetRunning and SetStopped; Tick refreshes the grid only while this is true.
        /// </summary>
        public bool running = false;

        public MainWindow()
        {
            InitializeComponent();
        }
        
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "A Vendorix disponibiliza este produto somente para a realização de testes.  " +
                "Este aplicativo passará por alterações no futuro próximo.\r\n\r\n" +
                "Por enquanto, existem as seguintes limitações conhecidas:\r\n\r\n" +
                " - É necessário utilizar a Print iD Touch na versão 1.1.23 no mínimo\r\n" +
                " - Antes de ligar as Print iD Touch, certifique-se que o Monitor (HDMI), teclado, " +
                "mouse e outros periféricos já estão plugados. " +
                "No futuro, será possível hot plugging, mas por enquanto não.\r\n" +
                " - As janelas são transmitidas em 1280x720 (HD 720p)\r\n" +
                " - O botão do meio do mouse não está implementado\r\n" +
                " - Teclado númerico não funciona em alguns teclados\r\n" +
                " - Dispositivos seriais (Pinpad, SAT, balança etc.) ainda não são suportados\r\n" +
                " - Verifique corretamente o número de bits de cor do seu software " +
                "de frente de caixa e a atualize as opções avançadas\r\n" +
                " - Caso seu software de frente de caixa abra vários processos/janelas, " +
                "especifique o nome da janela (caption) de interesse em opções avançadas.\r\n" +
                " - Softwares escritos em UWP ou com aceleração 3D ainda não são suportados " +
                "(mas serão caso necessário)\r\n\r\n" +
                "Em caso de dúvida, entre em contato com integracao@vendorix.example\r\n\r\n" +
                "Obrigado por utilizar este software!"
            );

            Logger.Log("Iniciando aplicação");
            TCConfiguration.Load();
            txtWindowName.Text = TCConfiguration.WindowName;
            txtColorBits.Text = TCConfiguration.ColorBits.ToString();
            // Assigned before qty.Text is set, so if qty_TextChanged fires it compares against the
            // loaded count and leaves the list as it is.
            thinClients = TCConfiguration.thinClients;
            
            // The created instance is not kept in any field.
            new WebServer.Main();
            qty.Text = thinClients.Count().ToString();
            dataGrid.ItemsSource = thinClients;

            // A DispatcherTimer raises Tick on this window's dispatcher thread, here once per
            // second.
            System.Windows.Threading.DispatcherTimer dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            dispatcherTimer.Start();

            Logger.Log("Aplicação iniciada");
        }

        private void Tick(object sender, EventArgs e)
        {
            if (running)
            {
                dataGrid.Items.Refresh();
            }

            // Tick already runs on the dispatcher thread, so Invoke executes this update at once
            // and the whole log text is replaced on each tick.
            this.Dispatcher.Invoke(() =>
            {
                txtLog.Text = Logger.getLog();
            });
        }

        private void qty_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Skips text changes that arrive before the window is loaded, so they never resize the
            // list.
            if(!this.IsLoaded)
            {
                return;
            }

            int newQty = 0;
            // TryParse leaves 0 on failure, so an empty or non-numeric box removes every row, and
            // negative values are clamped to 0.
            Int32.TryParse(qty.Text, out newQty);
            if (newQty < 0) newQty = 0;

            // Shrinks from the end: typing 3 with 5 rows removes rows 5 and 4.
            while (newQty < thinClients.Count)
                thinClients.RemoveAt(thinClients.Count - 1);

            while(thinClients.Count < newQty)
            {
                ThinClient tc;
                // New rows copy the current last row, so growing from 2 to 4 builds row 3 from row
                // 2 and row 4 from row 3.
                if (thinClients.Count > 0)
                {
                    tc = new ThinClient(thinClients[thinClients.Count - 1]);
                }
                else
                {
                    tc = new ThinClient();
                }
                thinClients.Add(tc);
            }
        }

        private void dataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // GetIndex is zero-based, so the first row is labelled 1.
            e.Row.Header = (e.Row.GetIndex() + 1).ToString();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Save errors are reported in a message box instead of propagating out of the click
            // handler.
            try
            {
                TCConfiguration.Save();
                MessageBox.Show(
                    "Configuração salva com sucesso!",
                    "Sucesso",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro salvando configuração: " + ex.Message);
            }
        }

        /// <summary>
        /// Each printer is validated with an await, one after another, so the window keeps
        /// responding while validation runs.
        /// </summary>
        private async void Run_Click(object sender, RoutedEventArgs e)
        {
            // Makes the grid read-only and swaps the enabled buttons before any work starts.
            SetRunning();
            int nPrinters = thinClients.Count();
            
            // The flag is set before the thread starts; Stop_Click clears it and then joins this
            // thread.
            WindowManager.run = true;
            WindowManager.windowManagerThread = new Thread(WindowManager.RunWindowManager);
            WindowManager.windowManagerThread.Start();
            
            for (var i = 0; i < nPrinters; i++)
            {
                Logger.Log("Iniciando processamento da impressora " + (i + 1));
                // A printer that fails validation is logged with its IP and skipped, and the loop
                // moves on to the next one.
                if(!await thinClients[i].ValidatePrinter())
                {
                    Logger.Log(thinClients[i].IP + " - Erro. Ignorando esta impressora");
                    continue;
                }
                // The process is started before monitoring begins.
                thinClients[i].StartProcess();
                thinClients[i].StartMonitoring();
                Logger.Log("Fim do processamento da impressora " + (i + 1));
            }
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            Logger.Log("Parar Tudo!");
            WindowManager.run = false;
            // Join blocks the UI thread until the window manager thread returns.
            WindowManager.windowManagerThread.Join();
            int nPrinters = thinClients.Count();
            for (var i = 0; i < nPrinters; i++)
            {
                // StopAll is called for every entry, including ones skipped during Run.
                thinClients[i].StopAll();
                Logger.Log("Fim do processamento da impressora " + (i + 1));
            }
            SetStopped();
        }

        private void SetRunning()
        {
            running = true;
            dataGrid.IsReadOnly = true;
            btnRun.IsEnabled = false;
            btnStop.IsEnabled = true;
        }

        private void SetStopped()
        {
            running = false;
            dataGrid.IsReadOnly = false;
            btnRun.IsEnabled = true;
            btnStop.IsEnabled = false;
            // Tick stops refreshing once running is false, so the final state is redrawn here.
            dataGrid.Items.Refresh();
        }

        private void txtWindowName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each keystroke writes the current text straight into the configuration.
            TCConfiguration.WindowName = txtWindowName.Text;
        }

        private void txtColorBits_TextChanged(object sender, TextChangedEventArgs e)
        {
            int newValue;
            // Valid numbers are stored as typed, so 16 stores 16, while empty or non-numeric text
            // stores 32 and leaves the box's text unchanged.
            if (Int32.TryParse(txtColorBits.Text, out newValue))
            {
                TCConfiguration.ColorBits = newValue;
            }
            else
            {
                TCConfiguration.ColorBits = 32;
            }
        }
    }
}
