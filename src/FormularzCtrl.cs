/*
 * Drives a step-by-step wizard over the selected JupiterFeeder objects: create the e-declaration,
 * then either sign it or authorize it with an amount, send it, fetch the UPO, and optionally
 * resend in working mode. Assigning Feeders calls PrepareWizzard, which derives one Steps value
 * from the feeders' shared Ostatnia_akcja, podpis_cyfrowy and Ostatnia_wysylka and hands it to
 * SetStep. SetStep stores it in wizzard_step and shows, hides and relabels controls from the
 * StepDef table in h_step. btnAkcja_Click reads the shared action and wizzard_step and calls
 * RunActionOnAll, which runs one Processor call per feeder behind a progress form and then moves
 * to an error step or a success step. The panel buttons and buttonAuth2 change only the step, so
 * the next main-button click takes a different branch.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Collections.Generic;

namespace Paka
{
    internal class FormularzCtrl : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Holds the amount entry. SetStep shows it only in ReadyToAuth and AuthError, where
        /// txtKwota feeds Processor.Autoryzuj.
        /// </summary>
        private System.Windows.Forms.Panel panelAutoryzuj;
        /// <summary>
        /// The authorization amount is passed as raw text to Processor.Autoryzuj. Typing is
        /// filtered key by key by CheckForNumeric through txtKwota_KeyPress.
        /// </summary>
        private System.Windows.Forms.TextBox txtKwota;
        private System.Windows.Forms.Label lblPezPodpisu2;
        private System.Windows.Forms.Button btnBezPodpisu;
        private System.Windows.Forms.Label lblInfo;
        private System.Windows.Forms.Panel pnlFooter;
        /// <summary>
        /// Checked means Tryb_roboczy is false for every selected feeder. Indeterminate means the
        /// feeders differ (see GetCheckState and chkTryb_CheckedChanged).
        /// </summary>
        private System.Windows.Forms.CheckBox chkTryb;
        private System.Windows.Forms.Button btnAnuluj;
        /// <summary>
        /// Main action button. Its text comes from Labels[0] of the current StepDef, and
        /// btnAkcja_Click decides what it does.
        /// </summary>
        private System.Windows.Forms.Button btnAkcja;
        /// <summary>
        /// Its text comes from Labels[2]. SetStep shows it only for a single feeder past New and
        /// CreateError.
        /// </summary>
        private System.Windows.Forms.Button btnPokazXML;
        private System.ComponentModel.Container components;

        /// <summary>
        /// Each value except None and Different has a StepDef in h_step. SetStep returns before the
        /// h_step lookup for Different, and for None only while feeders is null, so SetStep(None)
        /// with feeders set would hit a missing key.
        /// </summary>
        public enum Steps : int
        {
            None = 0,

            //wizzard states for complete statement
            New = 1,
            CreateError = 2,

            /// <summary>
            /// PrepareWizzard picks CreatedAuth when podpis_cyfrowy is false, so authorization is
            /// offered, and CreatedSignOnly when it is true.
            /// </summary>
            CreatedAuth = 3,
            CreatedSignOnly = 4,
            SignError = 5,
            ReadyToAuth = 6,
            AuthError = 7,

            /// <summary>
            /// Signed and Authorized are the only steps in which chkTryb is enabled, so the
            /// working/test mode can change only just before sending.
            /// </summary>
            Signed = 8,
            SendSignedError = 9,
            Authorized = 10,
            SendAuthError = 11,

            /// <summary>
            /// Sent is also used by PrepareWizzard for Action.PobraneUPO when no UPO is stored yet.
            /// </summary>
            Sent = 12,
            UpoError = 13,
            AllDone = 14,
            Different = 15 //states for all files differ ... we do not know what to do then
        };
        /// <summary>
        /// The last step passed to SetStep. RunActionOnAll and the click handlers read it to choose
        /// between signing, authorizing, re-authorizing and fetching the UPO for the same Action.
        /// </summary>
        private Steps wizzard_step=Steps.None;

        private JupiterFeeder[] feeders;
        /// <summary>
        /// The setter rebuilds the whole UI through PrepareWizzard. A non-null array must hold at
        /// least one feeder, because PrepareWizzard and SetStep read feeders[0].
        /// </summary>
        internal JupiterFeeder[] Feeders
        {
            get { return feeders; }
            set { feeders=value;PrepareWizzard(); }
        }

        /// <summary>
        /// Maps each step to the texts SetStep shows: Info1 starts the info label, Info2 prefixes
        /// the view-button hint, and Labels gives the texts of btnAkcja, btnBezPodpisu and
        /// btnPokazXML in that order. It is filled once in the constructor.
        /// </summary>
        private Dictionary<Steps, StepDef> h_step = new Dictionary<Steps, StepDef>();

        private System.Windows.Forms.Button btnAutoryzuj;
        private System.Windows.Forms.Label lblPezPodpisu1;
        private System.Windows.Forms.Button buttonAuth2;

        public FormularzCtrl()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // In every Labels array, index 0 labels btnAkcja, index 1 labels btnBezPodpisu and
            // index 2 labels btnPokazXML, so an empty entry leaves that button without text.
            h_step.Clear();
            //step init
            h_step.Add(Steps.New,
                new StepDef("", "", new string[] { "Utwórz e-deklarację", "", "" }));
            h_step.Add(Steps.CreateError,
                new StepDef("Wystąpił błąd podczas generowania e-deklaracji. ", "", new string[] { "Utwórz e-deklarację", "", "" }));

            // The "Autoryzuj" at index 1 goes on btnBezPodpisu, whose click in CreatedAuth moves
            // to ReadyToAuth.
            h_step.Add(Steps.CreatedAuth,
                new StepDef("Utworzono plik e-deklaracji. ", "Aby zobaczyć plik e-deklaracji kliknij przycisk poniżej: ",
                new string[] { "Podpisz cyfrowo", "Autoryzuj", "Pokaż XML" }));

            h_step.Add(Steps.CreatedSignOnly,
                new StepDef("Utworzono plik e-deklaracji. ", "Aby zobaczyć plik e-deklaracji kliknij przycisk poniżej: ",
                new string[] { "Podpisz cyfrowo", "", "Pokaż XML" }));

            h_step.Add(Steps.SignError,
                new StepDef("Błąd podpisu. ", "Aby zobaczyć plik e-deklaracji kliknij przycisk poniżej: ",
                new string[] { "Podpisz cyfrowo", "", "Pokaż XML" }));

            // In ReadyToAuth and AuthError, index 1 labels the panel button that opens the help
            // text instead of changing the step.
            h_step.Add(Steps.ReadyToAuth,
                new StepDef("Utworzono plik e-deklaracji. ", "Aby zobaczyć plik e-deklaracji kliknij przycisk poniżej: ",
                new string[] { "Autoryzuj", "Sprawdź jaką wartość należy wpisać", "Pokaż XML" }));

            h_step.Add(Steps.AuthError,
                new StepDef("Błąd autoryzacji. ", "Aby zobaczyć plik e-deklaracji kliknij przycisk poniżej: ",
                new string[] { "Autoryzuj", "Sprawdź jaką wartość należy wpisać", "pokaż XML" }));

            h_step.Add(Steps.Signed,
                new StepDef("Podpisano plik e-deklaracji. ", "Aby zobaczyć podpisany plik e-deklaracji kliknij przycisk poniżej: ",
                new string[] { "Wyślij podpisaną deklarację", "", "Pokaż dokument" }));

            h_step.Add(Steps.SendSignedError,
                new StepDef("Błąd wysyłki podpisanego pliku e-deklaracji. ", "Aby zobaczyć podpisany plik e-deklaracji kliknij przycisk poniżej: ",
                new string[] { "Wyślij podpisaną deklarację", "", "Pokaż dokument" }));

            h_step.Add(Steps.Authorized,
                new StepDef("Autoryzowano plik e-deklaracji. ", "Aby zobaczyć autoryzowany plik e-deklaracji kliknij przycisk poniżej: ",
                new string[] { "Wyślij autoryzowaną deklarację", "", "Pokaż dokument" }));

            h_step.Add(Steps.SendAuthError,
                new StepDef("Błąd wysyłki autoryzowanego pliku  e-deklaracji. ", "Aby zobaczyć autoryzowany plik e-deklaracji kliknij przycisk poniżej: ",
                new string[] { "Wyślij autoryzowaną deklarację", "", "Pokaż dokument" }));

            h_step.Add(Steps.Sent,
                new StepDef("Wysłano plik  e-deklaracji. ", "Aby zobaczyć plik e-deklaracji kliknij przycisk poniżej: ",
                new string[] { "Pobierz UPO", "", "Pokaż dokument" }));

            h_step.Add(Steps.UpoError,
                new StepDef("Błąd pobrania UPO wysłanej e-deklaracji. ", "Aby zobaczyć plik e-deklaracji kliknij przycisk poniżej: ",
                new string[] { "Pobierz UPO", "", "Pokaż dokument" }));

            // In AllDone, btnAkcja is shown only when chkTryb is Checked. Clicking it reaches the
            // PobraneUPO branch of btnAkcja_Click, which resends the document.
            h_step.Add(Steps.AllDone,
                new StepDef("Dokument złożony. ", "",
                new string[] { "Wyślij w trybie roboczym", "", "Pokaż UPO" }));
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelAutoryzuj = new System.Windows.Forms.Panel();
            this.btnBezPodpisu = new System.Windows.Forms.Button();
            this.txtKwota = new System.Windows.Forms.TextBox();
            this.lblPezPodpisu2 = new System.Windows.Forms.Label();
            this.lblInfo = new System.Windows.Forms.Label();
            this.pnlFooter = new System.Windows.Forms.Panel();
            this.chkTryb = new System.Windows.Forms.CheckBox();
            this.btnAutoryzuj = new System.Windows.Forms.Button();
            this.btnAnuluj = new System.Windows.Forms.Button();
            this.btnAkcja = new System.Windows.Forms.Button();
            this.btnPokazXML = new System.Windows.Forms.Button();
            this.buttonAuth2 = new System.Windows.Forms.Button();
            this.lblPezPodpisu1 = new System.Windows.Forms.Label();
            this.panelAutoryzuj.SuspendLayout();
            this.pnlFooter.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelAutoryzuj
            // 
            this.panelAutoryzuj.Controls.Add(this.btnBezPodpisu);
            this.panelAutoryzuj.Controls.Add(this.txtKwota);
            this.panelAutoryzuj.Controls.Add(this.lblPezPodpisu2);
            this.panelAutoryzuj.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelAutoryzuj.Location = new System.Drawing.Point(0, 32);
            this.panelAutoryzuj.Name = "panelAutoryzuj";
            this.panelAutoryzuj.Size = new System.Drawing.Size(624, 47);
            this.panelAutoryzuj.TabIndex = 13;
            // 
            // btnBezPodpisu
            // 
            this.btnBezPodpisu.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.btnBezPodpisu.Location = new System.Drawing.Point(420, 16);
            this.btnBezPodpisu.Name = "btnBezPodpisu";
            this.btnBezPodpisu.Size = new System.Drawing.Size(196, 24);
            this.btnBezPodpisu.TabIndex = 5;
            this.btnBezPodpisu.Text = "Autoryzuj";
            this.btnBezPodpisu.Click += new System.EventHandler(this.btnBezPodpisu_Click);
            // 
            // txtKwota
            // 
            this.txtKwota.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.txtKwota.Location = new System.Drawing.Point(315, 20);
            this.txtKwota.Name = "txtKwota";
            this.txtKwota.Size = new System.Drawing.Size(101, 20);
            this.txtKwota.TabIndex = 8;
            this.txtKwota.KeyPress += new KeyPressEventHandler(txtKwota_KeyPress);
            // 
            // lblPezPodpisu2
            // 
            this.lblPezPodpisu2.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.lblPezPodpisu2.Location = new System.Drawing.Point(19, 0);
            this.lblPezPodpisu2.Name = "lblPezPodpisu2";
            this.lblPezPodpisu2.Size = new System.Drawing.Size(295, 39);
            this.lblPezPodpisu2.TabIndex = 7;
            this.lblPezPodpisu2.Text = "Suma przychodów w rozliczeniu za rok ubiegły:";
            this.lblPezPodpisu2.TextAlign = ContentAlignment.BottomLeft;
            // 
            // lblInfo
            // 
            this.lblInfo.BackColor = System.Drawing.SystemColors.Control;
            this.lblInfo.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblInfo.Location = new System.Drawing.Point(0, 82);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Size = new System.Drawing.Size(624, 92);
            this.lblInfo.TabIndex = 4;
            this.lblInfo.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // pnlFooter
            // 
            this.pnlFooter.Controls.Add(this.chkTryb);
            this.pnlFooter.Controls.Add(this.btnAutoryzuj);
            this.pnlFooter.Controls.Add(this.btnAnuluj);
            this.pnlFooter.Controls.Add(this.btnAkcja);
            this.pnlFooter.Controls.Add(this.btnPokazXML);
            this.pnlFooter.Controls.Add(this.buttonAuth2);
            this.pnlFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlFooter.Location = new System.Drawing.Point(0, 174);
            this.pnlFooter.Name = "pnlFooter";
            this.pnlFooter.Size = new System.Drawing.Size(624, 66);
            this.pnlFooter.TabIndex = 14;
            // 
            // chkTryb
            // 
            this.chkTryb.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.chkTryb.Location = new System.Drawing.Point(324, 10);
            this.chkTryb.Name = "chkTryb";
            this.chkTryb.Size = new System.Drawing.Size(90, 20);
            this.chkTryb.TabIndex = 11;
            this.chkTryb.Text = "Tryb testowy";
            this.chkTryb.CheckedChanged += new System.EventHandler(this.chkTryb_CheckedChanged);
            // 
            // btnAutoryzuj
            // 
            this.btnAutoryzuj.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.btnAutoryzuj.Location = new System.Drawing.Point(250, 7);
            this.btnAutoryzuj.Name = "btnAutoryzuj";
            this.btnAutoryzuj.Size = new System.Drawing.Size(164, 24);
            this.btnAutoryzuj.TabIndex = 11;
            this.btnAutoryzuj.Text = "Autoryzuj";
            this.btnAutoryzuj.Click += new System.EventHandler(this.btnAutoryzuj_Click);
            // 
            // btnAnuluj
            // 
            this.btnAnuluj.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.btnAnuluj.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnAnuluj.Location = new System.Drawing.Point(544, 36);
            this.btnAnuluj.Name = "btnAnuluj";
            this.btnAnuluj.Size = new System.Drawing.Size(72, 24);
            this.btnAnuluj.TabIndex = 0;
            this.btnAnuluj.Text = "Zamknij";
            // 
            // btnAkcja
            // 
            this.btnAkcja.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.btnAkcja.Location = new System.Drawing.Point(420, 7);
            this.btnAkcja.Name = "btnAkcja";
            this.btnAkcja.Size = new System.Drawing.Size(196, 24);
            this.btnAkcja.TabIndex = 3;
            this.btnAkcja.Text = "Utwórz e-deklarację";
            this.btnAkcja.Click += new System.EventHandler(this.btnAkcja_Click);
            // 
            // btnPokazXML
            // 
            this.btnPokazXML.Location = new System.Drawing.Point(11, 36);
            this.btnPokazXML.Name = "btnPokazXML";
            this.btnPokazXML.Size = new System.Drawing.Size(98, 24);
            this.btnPokazXML.TabIndex = 9;
            this.btnPokazXML.Text = "Pokaż XML";
            this.btnPokazXML.Visible = false;
            this.btnPokazXML.Click += new System.EventHandler(this.btnPokazXML_Click);
            // 
            // buttonAuth2
            // 
            this.buttonAuth2.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.buttonAuth2.Location = new System.Drawing.Point(250, 7);
            this.buttonAuth2.Name = "buttonAuth2";
            this.buttonAuth2.Size = new System.Drawing.Size(164, 24);
            this.buttonAuth2.TabIndex = 12;
            this.buttonAuth2.Text = "Autoryzuj ponownie";
            this.buttonAuth2.Visible = false;
            this.buttonAuth2.Click += new System.EventHandler(this.buttonAuth2_Click);
            // 
            // lblPezPodpisu1
            // 
            this.lblPezPodpisu1.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblPezPodpisu1.Location = new System.Drawing.Point(0, 0);
            this.lblPezPodpisu1.Name = "lblPezPodpisu1";
            this.lblPezPodpisu1.Size = new System.Drawing.Size(624, 32);
            this.lblPezPodpisu1.TabIndex = 18;
            this.lblPezPodpisu1.Text = "Przygotowana deklaracja może być przesłana bez podpisu cyfrowego.  Aby wysłać e-de" +
                "klarację bez podpisu cyfrowego wybierz przycisk poniżej.";
            // 
            // FormularzCtrl
            // 
            this.Controls.Add(this.lblInfo);
            this.Controls.Add(this.pnlFooter);
            this.Controls.Add(this.panelAutoryzuj);
            this.Controls.Add(this.lblPezPodpisu1);
            this.Name = "FormularzCtrl";
            this.Size = new System.Drawing.Size(624, 240);
            this.panelAutoryzuj.ResumeLayout(false);
            this.panelAutoryzuj.PerformLayout();
            this.pnlFooter.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion



        /// <summary>
        /// Compares each feeder's Ostatnia_akcja with the first one. A single feeder always gives
        /// true. Requires a non-null, non-empty array.
        /// </summary>
        private bool AreSelectedSame()
        {
            Action std = feeders[0].Ostatnia_akcja;
            foreach (JupiterFeeder feeder in feeders)
            {
                if (feeder.Ostatnia_akcja != std) return false;
            }
            return true;
        }

        /// <summary>
        /// Maps Tryb_roboczy to the test-mode box: all true gives Unchecked, all false gives
        /// Checked, and mixed gives Indeterminate. For example, two feeders with true and false
        /// give Indeterminate. A null array gives Unchecked.
        /// </summary>
        private CheckState GetCheckState()
        {
            if (feeders == null)
                return CheckState.Unchecked;
            bool std = feeders[0].Tryb_roboczy;
            foreach (JupiterFeeder feeder in feeders)
            {
                if (feeder.Tryb_roboczy != std) return CheckState.Indeterminate;
            }
            return std ? CheckState.Unchecked : CheckState.Checked;
        }

        /// <summary>
        /// Renders one wizard step. It records the step first, so handlers see it even when an
        /// early return leaves only a message. The order of checks matters: no selection, then
        /// differing states, then the single versus multiple selection layout, then texts from
        /// h_step.
        /// </summary>
        public void SetStep(Steps step)
        {
            wizzard_step = step;
            buttonAuth2.Visible = false;

            // With no selection every action control is hidden and only the prompt remains.
            if (feeders == null)
            {
                panelAutoryzuj.Visible = false;
                lblPezPodpisu1.Visible = false;
                lblInfo.Visible = true;

                lblInfo.Text = "Proszę wybrać formularz z listy. ";

                chkTryb.Visible = false;
                btnAkcja.Visible = false;
                btnAutoryzuj.Visible = false;
                btnPokazXML.Visible = false;
                return;
            }

            // Rechecks the feeders even when the step is valid, so a selection whose
            // Ostatnia_akcja values differ never shows actions.
            if (step == Steps.Different || !AreSelectedSame())
            {
                panelAutoryzuj.Visible = false;
                lblPezPodpisu1.Visible = false;
                lblInfo.Visible = true;

                lblInfo.Text = "Uwaga! \nWybrane formularze mają różny stan. Proszę zawęzić wybór do rozliczeń w jednakowym stanie.";

                chkTryb.Visible = false;
                btnAkcja.Visible = false;
                btnAutoryzuj.Visible = false;
                btnPokazXML.Visible = false;
                return;
            }
            btnPokazXML.Visible = step != Steps.New && step != Steps.CreateError && feeders.Length == 1;
            // In AllDone the main button appears only when every feeder has Tryb_roboczy false
            // (Checked). For example, AllDone with all feeders in working mode hides it.
            btnAkcja.Visible = step != Steps.AllDone || GetCheckState() == CheckState.Checked;
            if (feeders.Length == 1)
            {
                panelAutoryzuj.Visible = step == Steps.ReadyToAuth || step == Steps.AuthError;

                // The caption comes from the help file and falls back to "Kwota autoryzująca" (see
                // GetCaptionFromHelp).
                if (panelAutoryzuj.Visible)
                    lblPezPodpisu2.Text = feeders[0].nazwa + "\n" + GetCaptionFromHelp(feeders[0]) + ":";

                // Authorization is offered only when the feeder allows it (autoryzacja) and the
                // document was just created or signing failed.
                lblPezPodpisu1.Visible = feeders[0].autoryzacja && (step == Steps.CreatedAuth || step == Steps.SignError);
                btnAutoryzuj.Visible = feeders[0].autoryzacja && (step == Steps.CreatedAuth || step == Steps.SignError);
            }
            else
            {
                panelAutoryzuj.Visible = false;
                lblPezPodpisu1.Visible = false;
                btnAutoryzuj.Visible = false;
                if (feeders.Length > 1)
                {
                    panelAutoryzuj.Visible = step == Steps.ReadyToAuth || step == Steps.AuthError;
                    String s = "";
                    Boolean allauth = true;
                    // Builds a comma-separated name list, for example "A, B, C" for three feeders.
                    // Authorization is offered only if every feeder has autoryzacja set.
                    foreach (JupiterFeeder jupiterFeeder in feeders)
                    {
                        if (s.Length > 0)
                            s = s + ", " + jupiterFeeder.nazwa;
                        else
                            s += jupiterFeeder.nazwa;
                        if(!jupiterFeeder.autoryzacja)
                            allauth=false;

                    }
                    if (panelAutoryzuj.Visible)
                        lblPezPodpisu2.Text = s+ "\n" + GetCaptionFromHelp(feeders[0]) + ":";

                    lblPezPodpisu1.Visible = allauth && (step == Steps.CreatedAuth || step == Steps.SignError);
                    btnAutoryzuj.Visible = allauth && (step == Steps.CreatedAuth || step == Steps.SignError);
                }
            }
            // The box stays visible but disabled in the send-error steps, so the mode is shown but
            // cannot change after a failed send.
            chkTryb.Enabled = step == Steps.Signed || step == Steps.Authorized;
            chkTryb.Visible =   step == Steps.Signed || step == Steps.SendSignedError
                             || step == Steps.Authorized || step == Steps.SendAuthError;
            // Assigning CheckState can raise CheckedChanged, which writes Tryb_roboczy back to
            // every feeder. The value written equals the current one, and Indeterminate writes
            // nothing.
            chkTryb.CheckState = GetCheckState();

            // Throws if the step has no StepDef. The only steps without one, None and Different,
            // returned earlier.
            StepDef curr_step_def = h_step[step];

            btnAkcja.Text = curr_step_def.Labels[0];
            btnBezPodpisu.Text = curr_step_def.Labels[1];
            btnPokazXML.Text = curr_step_def.Labels[2];

            if (feeders.Length == 1)
            {
                // The status line prefers Processor.send_status when it is non-empty. Otherwise it
                // uses the UPO status of Ostatnia_wysylka, and otherwise its send status, each
                // only when both number and description are non-null.
                String infoText = feeders[0].DataKontekstowa + "\n" + curr_step_def.Info1;
                if (!feeders[0].Processor.send_status.Equals(""))
                {
                    infoText += "\nStatus dokumentu: " + feeders[0].Processor.send_status + "\n" + feeders[0].Processor.send_status_opis + "\n";
                }
                else if (feeders[0].Ostatnia_wysylka != null)
                {
                    if (feeders[0].Ostatnia_wysylka.status_upo_nr != null && feeders[0].Ostatnia_wysylka.status_upo_opis != null)
                    {
                        infoText += "\nStatus dokumentu: " + feeders[0].Ostatnia_wysylka.status_upo_nr + "\n" + feeders[0].Ostatnia_wysylka.status_upo_opis + "\n";
                    }
                    else if (feeders[0].Ostatnia_wysylka.status_nr != null && feeders[0].Ostatnia_wysylka.status_opis != null)
                    {
                        infoText += "\nStatus dokumentu: " + feeders[0].Ostatnia_wysylka.status_nr + "\n" + feeders[0].Ostatnia_wysylka.status_opis + "\n";
                    }
                }

                // The re-authorize button appears only for the UPO status code "414" on a document
                // that was not digitally signed.
                if (step == Steps.UpoError || step == Steps.Sent)
                {
                    if (feeders[0].Ostatnia_wysylka.status_upo_nr == "414" && feeders[0].podpis_cyfrowy == false)
                    {
                        buttonAuth2.Visible = true;
                    }
                }


                // The hint naming the view button is added unless the button shows the UPO. For
                // example, in Signed it ends with „Pokaż dokument”.
                if (btnPokazXML.Visible && btnPokazXML.Text != "Pokaż UPO")
                {
                    infoText += curr_step_def.Info2 + "„" + btnPokazXML.Text + "”";
                }
                lblInfo.Text = infoText;
            }
            else
            {
                string infoText = curr_step_def.Info1;
                // Tracing the count: 3 feeders give "Wybrano 3 formularze." and 7 give "Wybrano 7
                // formularzy.".
                if (feeders.Length <= 4)
                    lblInfo.Text = infoText + "\nWybrano " + feeders.Length + " formularze.";
                else
                    lblInfo.Text = infoText + "\nWybrano " + feeders.Length + " formularzy.";
            }
        }

        /// <summary>
        /// Runs one action on every feeder while the control is disabled and a ProgressForm
        /// advances once per completed feeder. It returns true on failure, not on success. For
        /// example, with three feeders and breakOnError set, a failure on the second skips the
        /// third and its Proceed call, then SetStep(nextStepError) runs.
        /// </summary>
        private bool RunActionOnAll(Action action, bool breakOnError, Steps nextStepError, Steps nextStepOk)
        {

            bool error = false;
            this.Enabled = false;
            ProgressForm pf = new ProgressForm();
            pf.Init(action, feeders.Length, this.TopLevelControl);
            foreach (JupiterFeeder feeder in feeders)
            {
                switch (action)
                {
                    case Action.Nowa:
                        if (!feeder.Processor.UtworzEdeklaracje())
                            error = true;

                        break;

                    case Action.Utworzona:
                        // The same Action.Utworzona means signing or authorizing depending on
                        // wizzard_step. In other steps nothing runs and no error is raised.
                        if (wizzard_step == Steps.CreatedAuth || wizzard_step == Steps.CreatedSignOnly || wizzard_step == Steps.SignError)
                        {
                            // podpis_cyfrowy records which path succeeded. PrepareWizzard and the
                            // resend logic in btnAkcja_Click later rely on it.
                            if (feeder.Processor.PodpiszEdeklaracje())
                                feeder.podpis_cyfrowy = true;
                            else
                                error = true;

                        }
                        else if (wizzard_step == Steps.ReadyToAuth || wizzard_step == Steps.AuthError)
                        {
                            if (feeder.Processor.Autoryzuj(txtKwota.Text))
                                feeder.podpis_cyfrowy = false;
                            else
                                error = true;
                        }
                        break;
                    case Action.Podpisana:
                        if (!feeder.Processor.SendSignedDoc())
                            error = true;

                        break;
                    case Action.Autoryzowana:
                        if (!feeder.Processor.SendUnsignedDoc())
                            error = true;

                        break;
                    case Action.Wyslana:
                        // ReadyToAuth together with Action.Wyslana is the re-authorization path opened by
                        // buttonAuth2. The feeder is reset first and then authorized again with
                        // the new amount.
                        if (wizzard_step == Steps.ReadyToAuth)
                        {
                            feeder.Reset();
                            if (feeder.Processor.Autoryzuj(txtKwota.Text))
                                feeder.podpis_cyfrowy = false;
                            else
                                error = true;
                        }
                        else
                        {
                            // The return value of PobierzUPO is not used. Success is judged only
                            // by a non-empty Upo on Ostatnia_wysylka afterwards.
                            feeder.Processor.PobierzUPO();
                            if (feeder.Ostatnia_wysylka == null || feeder.Ostatnia_wysylka.Upo == null || feeder.Ostatnia_wysylka.Upo.Length <= 0)
                            {
                                error = true;
                            }
                        }
                        break;
                    case Action.PobraneUPO:
                        // btnAkcja_Click handles PobraneUPO itself and passes only Podpisana or
                        // Autoryzowana on, so this case is reached only by a direct call with
                        // PobraneUPO.
                        throw new Exception("Internal error nr 789");

                }
                // Without breakOnError the loop keeps going after a failure. The error flag stays
                // set, so the error step is still chosen at the end.
                if (error)
                    if (breakOnError)
                        break;
                // Proceed is reached only for feeders that did not cause a break, so after a break
                // the progress count stops short.
                pf.Proceed();
            }
            pf.Close();
            this.Enabled = true;
            if (error)
                SetStep(nextStepError);
            else if (nextStepOk != Steps.None)
                SetStep(nextStepOk);
            return error;
        }

        /// <summary>
        /// Dispatches the main button from the shared last action of the selection. The wait cursor
        /// is reset at the end and before the early return.
        /// </summary>
        private void btnAkcja_Click(object sender, System.EventArgs e)
        {
            Cursor = Cursors.WaitCursor;
            // All feeders must share the first feeder's action. Otherwise the user is told and the
            // wizard is rebuilt from the actual feeder states.
            Action action = feeders[0].Ostatnia_akcja;
            foreach (JupiterFeeder feeder in feeders)
            {
                if (feeder.Ostatnia_akcja != action)
                {
                    MessageBox.Show("Nie można wykonać akcji, ponieważ wybrane rozliczenia mają różny stan");
                    PrepareWizzard();
                    Cursor = Cursors.Default;
                    return;
                }
            }
            // PobraneUPO without a stored UPO is shown as Sent or UpoError, whose "Pobierz UPO"
            // fetches the UPO again.
            if (action == Action.PobraneUPO && (wizzard_step == Steps.Sent || wizzard_step == Steps.UpoError))
                action = Action.Wyslana;
            switch (action)
            {
                case Action.Nowa:
                    // Creation passes Steps.None as the success step, so RunActionOnAll leaves the
                    // step alone and PrepareWizzard recomputes it from the new feeder states.
                    // Signing or authorization is then chosen per podpis_cyfrowy.
                    if (!RunActionOnAll(action, false, Steps.CreateError, Steps.None))
                        PrepareWizzard();
                    break;
                case Action.Utworzona:
                    // In any other step, such as Different, this click does nothing but reset the
                    // cursor.
                    if (wizzard_step == Steps.CreatedAuth || wizzard_step == Steps.CreatedSignOnly || wizzard_step == Steps.SignError)
                    {
                        RunActionOnAll(action, true, Steps.SignError, Steps.Signed);
                    }
                    else if (wizzard_step == Steps.ReadyToAuth || wizzard_step == Steps.AuthError)
                    {
                        RunActionOnAll(action, true, Steps.AuthError, Steps.Authorized);
                    }
                    break;
                case Action.Podpisana:
                    RunActionOnAll(action, true, Steps.SendSignedError, Steps.Sent);
                    break;
                case Action.Autoryzowana:
                    RunActionOnAll(action, true, Steps.SendAuthError, Steps.Sent);
                    break;
                case Action.Wyslana:
                    // ReadyToAuth here means buttonAuth2 was used, so the documents are
                    // re-authorized instead of fetching the UPO.
                    if (wizzard_step == Steps.ReadyToAuth)
                    {
                        RunActionOnAll(action, true, Steps.AuthError, Steps.Authorized);
                    }
                    else
                    {
                        RunActionOnAll(action, true, Steps.UpoError, Steps.AllDone);
                    }
                    break;
                // Resending needs every feeder to have a stored UPO and Tryb_roboczy false, and
                // all must agree on podpis_cyfrowy. For example, two signed feeders give
                // Podpisana, while one signed and one authorized give None and only the message.
                case Action.PobraneUPO:
                    {
                        // None means either undecided or refused. The break paths set it back to
                        // None, so a refusal cannot be mistaken for a choice.
                        Action targetAction = Action.None;
                        foreach (JupiterFeeder feeder in feeders)
                        {
                            if (feeder.Ostatnia_wysylka.Upo != null && feeder.Tryb_roboczy == false)
                            {
                                // Working mode is switched on only after every feeder passed the
                                // checks, so a refused resend leaves every mode as it was.
                                if (feeder.podpis_cyfrowy)
                                {
                                    if (targetAction == Action.None || targetAction == Action.Podpisana)
                                        targetAction = Action.Podpisana;
                                    else
                                    {
                                        targetAction = Action.None;
                                        break;
                                    }
                                }
                                else
                                {
                                    if (targetAction == Action.None || targetAction == Action.Autoryzowana)
                                        targetAction = Action.Autoryzowana;
                                    else
                                    {
                                        targetAction = Action.None;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                targetAction = Action.None;
                                break;
                            }
                        }
                        if (targetAction != Action.None)
                            foreach (JupiterFeeder feeder in feeders)
                                feeder.Tryb_roboczy = true;
                        // Sending then uses the same steps as the first send of a signed or an
                        // authorized document.
                        if (targetAction == Action.Podpisana)
                            RunActionOnAll(Action.Podpisana, true, Steps.SendSignedError, Steps.Sent);
                        else if (targetAction == Action.Autoryzowana)
                            RunActionOnAll(Action.Autoryzowana, true, Steps.SendAuthError, Steps.Sent);
                        else
                        {
                            MessageBox.Show("Nie można wykonać akcji, ponieważ wybrane rozliczenia mają różny stan");
                            PrepareWizzard();
                        }
                        break;
                    }

            }
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// The panel button has two roles. In CreatedAuth it moves to amount entry. In ReadyToAuth and
        /// AuthError its label is "Sprawdź jaką wartość należy wpisać" and it opens the help text
        /// for the first feeder.
        /// </summary>
        private void btnBezPodpisu_Click(object sender, System.EventArgs e)
        {
            // Outside CreatedAuth, the help opens for the first feeder only.
            if (wizzard_step == Steps.CreatedAuth)
                SetStep(Steps.ReadyToAuth);
            else if (feeders != null && feeders.Length > 0)
                ShowHelp(feeders[0]);
        }

        /// <summary>
        /// Metoda odczytuje z pliku pomocy tytuł komunikatu
        /// </summary>
        private String GetCaptionFromHelp(JupiterFeeder feeder)
        {
            // The default title is kept when the help file fails to load, when the entry is
            // missing or has empty text, or when it has no tytul attribute.
            String Title = null;
            Title = "Kwota autoryzująca";

            try
            {
                XmlDocument Help = new XmlDocument();
                // The help file is read from disk on every call. SetStep calls this each time the
                // amount panel is shown.
                Help.Load(IAppType.GetAppType().GetHelpPath());
                XmlNode node = null;
                // The id is placed directly inside a quoted XPath literal, so an id
                // containing an apostrophe makes the query invalid. The exception is swallowed
                // below and the default title is kept.
                node = Help.SelectSingleNode("//komunikaty/komunikat[(@id='autoryzacja_edeklaracji_" + feeder.RokBiezacy + "')]");

                if (node != null)
                {
                    if (node.InnerText != "")
                    {
                        if (node.Attributes.GetNamedItem("tytul") != null)
                        {
                            Title = node.Attributes.GetNamedItem("tytul").InnerText;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return Title;
        }

        /// <summary>
        /// Loading and lookup are separate tries, so a missing file and a bad entry give different
        /// messages. The entry id depends on the feeder's RokBiezacy.
        /// </summary>
        private void ShowHelp(JupiterFeeder feeder)
        {
            String id = "autoryzacja_edeklaracji_" + feeder.RokBiezacy;
            XmlDocument Help = new XmlDocument();
            try
            {
                Help.Load(IAppType.GetAppType().GetHelpPath());
            }
            catch (Exception)
            {
                MessageBox.Show("Brak pliku pomocy kontekstowej. Skontaktuj się z serwisem.");
                return;
            }


            try
            {
                // As in GetCaptionFromHelp, the id is placed inside a quoted XPath literal.
                XmlNode node = Help.SelectSingleNode("//komunikaty/komunikat[(@id='" + id + "')]");

                if (node != null && node.InnerText != "")
                {
                    String tytul = "Pomoc";
                    if (node.Attributes.GetNamedItem("tytul") != null)
                    {
                        tytul = node.Attributes.GetNamedItem("tytul").InnerText;
                    }
                    // Each call creates a new window and stores it in pomoc. Any earlier window is
                    // not closed here.
                    pomoc = new PomocFrm();
                    pomoc.Text = tytul;
                    pomoc.ShowHelp(node.InnerXml); 
                    // Show is non-modal, so the user can type the amount while reading the help.
                    pomoc.Show(); 
                }
                else
                {
                    MessageBox.Show("Plik pomocy kontekstowej jest błędny. (Brak komunikatu='" + id + "')\n Skontaktuj się z serwisem.");
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Holds the most recently opened help window.
        /// </summary>
        private PomocFrm pomoc;

        /// <summary>
        /// Shows the first feeder only. SetStep shows this button only when exactly one feeder is
        /// selected. The dialog is modal and is disposed when it closes.
        /// </summary>
        private void btnPokazXML_Click(object sender, System.EventArgs e)
        {
            Cursor = Cursors.WaitCursor;
            XMLOutput xml_out = new XMLOutput(feeders[0]);
            xml_out.ShowDialog();
            xml_out.Dispose();
            Cursor = Cursors.Default;
        }

        private void btnValiduj_Click(object sender, System.EventArgs e)
        {
        }



        /// <summary>
        /// The box is labelled test mode, so checked means Tryb_roboczy false for every selected
        /// feeder. Indeterminate only shows feeders in mixed modes, so it changes none of them.
        /// </summary>
        private void chkTryb_CheckedChanged(object sender, System.EventArgs e)
        {
            if (chkTryb.CheckState == CheckState.Indeterminate)
                return;
            // Writes the inverse of the box to each feeder. Per the note in SetStep, writing the
            // current value back is harmless.
            bool tryb = chkTryb.Checked;
            foreach (JupiterFeeder feeder in feeders)
            {
                feeder.Tryb_roboczy = !tryb;
            }
        }

        /// <summary>
        /// In a .NET custom format, '/' and ':' stand for the current culture's date and time
        /// separators, so the output follows regional settings and uses local time.
        /// </summary>
        public string Now()
        {
            return (String.Format("{0:yyyy/MM/dd HH:mm:ss}", DateTime.Now));
        }

        /// <summary>
        /// Replaces the culture separator with '.' and accepts digits, an optional dot and at most
        /// two decimals. With a comma separator, "12,5" becomes "12.5" and matches, "12,345" fails,
        /// and ",5" fails because a leading digit is required. When the separator is already '.',
        /// the Replace changes nothing.
        /// </summary>
        private static bool IsNumeric(string number)
        {
            number = number.Replace(DecimalSeparator().ToString(), ".");
            Regex regex = new Regex(@"^\d+\.?\d{0,2}$");
            Match match = regex.Match(number);

            return match.Success;
        }

        /// <summary>
        /// Uses the formatting culture (the regional number format) and takes only the first
        /// character of the separator.
        /// </summary>
        public static char DecimalSeparator()
        {
            CultureInfo ci = CultureInfo.CurrentCulture;
            NumberFormatInfo nfi = (NumberFormatInfo)ci.NumberFormat.Clone();

            return nfi.NumberDecimalSeparator.ToCharArray()[0];
        }

        /// <summary>
        /// Accepts the digits '0' to '9' (codes 48 to 57), backspace and the culture decimal
        /// separator. Each key is judged alone, so this does not limit how many separators or
        /// decimals the box holds.
        /// </summary>
        private static bool CheckForNumeric(char ch)
        {
            Int32 inputCharAsInt = ch;

            if (((inputCharAsInt >= 48) && (inputCharAsInt <= 57))
                             || (ch == '\b'))
            {
                return true;
            }
            else
            {
                if (((inputCharAsInt >= 48) && (inputCharAsInt <= 57))
                             || (ch == '\b')
                             || (ch == DecimalSeparator()))
                {
                    return true;
                }
                else
                    return false;
            }
        }


        /// <summary>
        /// Encodes the text as UTF-8 before Base64. For example, "ą" gives the two bytes C4 85 and
        /// the result "xIU=". Any failure, including a null argument, is rethrown as a plain
        /// Exception with a prefixed message.
        /// </summary>
        public String stringToBase64(String s)
        {
            try
            {
                byte[] bytes = new byte[s.Length];
                bytes = System.Text.Encoding.UTF8.GetBytes(s);
                return System.Convert.ToBase64String(bytes);
            }
            catch (Exception ex)
            {
                throw new Exception(@"stringToBase64 error: " + ex.Message);
            }
        }
        /// <summary>
        /// Rebuilds the step from the feeders themselves. A mixed action makes the step Different.
        /// Mixed podpis_cyfrowy matters only for Utworzona, and mixed UPO presence only for
        /// PobraneUPO, where they also lead to Different.
        /// </summary>
        public void PrepareWizzard()
        {
            if (feeders != null)
            {
                Action std_action = feeders[0].Ostatnia_akcja;
                Steps auth_status = feeders[0].podpis_cyfrowy ? Steps.CreatedSignOnly : Steps.CreatedAuth;
                // A feeder counts as done only when Ostatnia_wysylka exists and holds a UPO.
                // Otherwise it is shown as Sent, so the main button fetches the UPO again.
                Steps send_status = (feeders[0].Ostatnia_wysylka != null && feeders[0].Ostatnia_wysylka.Upo != null) ? Steps.AllDone : Steps.Sent;

                foreach (JupiterFeeder feeder in feeders)
                {
                    if (feeder.Ostatnia_akcja != std_action)
                    {
                        SetStep(Steps.Different); return;
                    }
                    Steps tmp_auth_status = feeder.podpis_cyfrowy ? Steps.CreatedSignOnly : Steps.CreatedAuth;
                    if (tmp_auth_status != auth_status)
                        auth_status = Steps.Different;
                    Steps tmp_send_status = (feeder.Ostatnia_wysylka != null && feeder.Ostatnia_wysylka.Upo != null) ? Steps.AllDone : Steps.Sent;
                    if (tmp_send_status != send_status)
                        send_status = Steps.Different;
                }

                // For example, two feeders with Utworzona, one signed and one not, make
                // auth_status Different, and SetStep shows the differing-state warning.
                switch (std_action)
                {
                    case Action.Nowa:
                        SetStep(Steps.New);
                        break;
                    case Action.Utworzona:
                        SetStep(auth_status);
                        break;
                    case Action.Podpisana:
                        SetStep(Steps.Signed);
                        break;
                    case Action.Autoryzowana:
                        SetStep(Steps.Authorized);
                        break;
                    case Action.Wyslana:
                        SetStep(Steps.Sent);
                        break;
                    case Action.PobraneUPO:
                        SetStep(send_status);
                        break;
                    default:
                        SetStep(Steps.New);
                        break;
                }
            }
            else
            {
                SetStep(Steps.None);
            }
        }

        /// <summary>
        /// Signs each feeder directly, without the progress form, and stops at the first failure
        /// with SignError. Feeders signed before the failure keep podpis_cyfrowy set to true.
        /// </summary>
        private void btnPodpisz_Click(object sender, EventArgs e)
        {
            Steps podpis_resp = Steps.Signed;
            foreach (JupiterFeeder feeder in feeders)
            {
                if (feeder.Processor.PodpiszEdeklaracje() == true)
                {
                    feeder.podpis_cyfrowy = true;
                    podpis_resp = Steps.Signed;
                }
                else
                {
                    podpis_resp = Steps.SignError;
                    break;
                }
            }
            SetStep(podpis_resp);
        }

        /// <summary>
        /// Moves only the step. The amount is used on the next btnAkcja click, through the
        /// ReadyToAuth branch of Utworzona.
        /// </summary>
        private void btnAutoryzuj_Click(object sender, EventArgs e)
        {
            SetStep(Steps.ReadyToAuth);
        }

        private void txtKwota_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Marking the key handled keeps it out of the box. Only typed characters pass through
            // here.
            if (CheckForNumeric(e.KeyChar) == false)
                e.Handled = true;
        }

        /// <summary>
        /// When the feeders' Ostatnia_akcja is Wyslana, the next btnAkcja click takes the
        /// reset-and-authorize branch with the new amount from txtKwota.
        /// </summary>
        private void buttonAuth2_Click(object sender, EventArgs e)
        {
            SetStep(Steps.ReadyToAuth);
        }
    }
}
