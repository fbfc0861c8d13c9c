/*
 * Drives a step-by-step submission wizard in one of two modes: a selection of e-declaration
 * feeders, or a single JPK file held in support. Each Steps value maps through h_step to the info
 * text and button captions shown for it, and SetStep and SetStepJPK redraw the control for a step
 * and record it in wizzard_step. PrepareWizzard and PrepareWizzardJPK derive the starting step
 * from the stored last action. The action button dispatches on that action to RunActionOnAll or
 * RunActionOnAllJPK, which call the processor and then redraw at a success or error step. The
 * signature-type list, czy_autoryzacja and czy_ePUAP tie the chosen signing method to those runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Microsoft.Xades;
using System.Xml;
using System.Xml.Schema;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Security.Cryptography;

namespace Paka
{
    class WizzardCtrl : UserControl
    {
        #region Definicje stałych i pól składowych

        /// <summary>
        /// Wizard states. Different makes SetStep show the mixed-state warning, and None marks both
        /// "no selection" and, in RunActionOnAll, "no follow-up step". Any other value drawn by
        /// SetStep or SetStepJPK must have an entry in h_step for the active mode, or the lookup
        /// throws KeyNotFoundException.
        /// </summary>
        public enum Steps
        {
            None, New, CreatedAuth, CreatedSignOnly, CreateError, ReadyToAuth, Verified, VerifError, ReadyToSign, Authorized, AuthError, Signed, SignError, SendSignedError, SendAuthError, Sent, UpoError, AllDone, Different
        }
        private System.Windows.Forms.Panel panelAutoryzuj;
        private System.Windows.Forms.TextBox txtKwota;
        private System.Windows.Forms.Label lblPezPodpisu2;
        private System.Windows.Forms.Button btnBezPodpisu;
        private System.Windows.Forms.Panel pnlFooter;
        private System.Windows.Forms.CheckBox chkTryb;
        private System.Windows.Forms.Button btnAnuluj;
        private System.Windows.Forms.Button btnAkcja;
        private System.Windows.Forms.Button btnPokazXML;
        private Label lblPezPodpisu1;
        private System.Windows.Forms.Button btnWeryfikuj;
        private System.Windows.Forms.Panel pnlInfo;
        private System.Windows.Forms.TextBox txtInfo;
        private System.Windows.Forms.ComboBox cmbRodzajPodpisu;
        private System.Windows.Forms.Button btnZapisz;
        private System.Windows.Forms.Label lblRodzajpodpisu;
        private PomocFrm pomoc;
        /// <summary>
        /// The step last drawn. The action handlers and RunActionOnAll read it to choose between
        /// signing, authorizing and fetching a UPO when several steps share one stored action.
        /// </summary>
        private Steps wizzard_step;
        /// <summary>
        /// The selected e-declarations, where null means nothing is selected. Code that reads
        /// feeders[0] expects at least one element.
        /// </summary>
        private JupiterFeeder[] feeders;
        /// <summary>
        /// Setting Feeders redraws the wizard and rebuilds the signature-type list. The list
        /// depends on czy_autoryzacja, which PrepareWizzard sets through SetStep, so the order of
        /// these calls matters. The list is unlocked first, as the "414" lock in SetStep holds
        /// only for the selection it was set for.
        /// </summary>
        internal JupiterFeeder[] Feeders
        {
            get
            {
                return feeders;
            }
            set
            {
                feeders = value;
                cmbRodzajPodpisu.Enabled = true;
                PrepareWizzard();
                FillRodzajPodpisu();
            }
        }
        private JPKSupport support;
        internal JPKSupport Support
        {
            get
            {
                return support;
            }
            set
            {
                support = value;
                // FillJPKSteps must run before PrepareWizzardJPK. SetStepJPK reads h_step, and the
                // constructor filled it with the e-declaration table, which has no Verified or
                // VerifError entry.
                FillJPKSteps();
                PrepareWizzardJPK();
                FillRodzajPodpisu();
            }
        }
        /// <summary>
        /// Maps each step to its two info texts and its three captions, in the order action button,
        /// amount/help button, XML button. The constructor fills it for e-declarations and
        /// FillJPKSteps refills it for JPK.
        /// </summary>
        Dictionary<Steps, StepDef> h_step = new Dictionary<Steps, StepDef>();

        #endregion Definicje stałych i pól składowych

        public WizzardCtrl()
        {
            InitializeComponent();
            // Nothing has set support yet, so it is still null and the e-declaration table is
            // always loaded at construction. Assigning Support replaces that table.
            if (support == null)
            {
                h_step.Clear();
                h_step.Add(Steps.New, new StepDef("", "", new string[] { "Utwórz e-deklarację", "", "" }));
                h_step.Add(Steps.CreateError, new StepDef("Wystąpił błąd podczas generowania e-deklaracji. ", "", new string[] { "Utwórz e-deklarację", "", "" }));
                h_step.Add(Steps.CreatedAuth, new StepDef("Utworzono plik e-deklaracji. ", "Aby zobaczyć plik e-deklaracji kliknij przycisk poniżej: ", new string[] { "Dalej >", "", "Pokaż XML" }));
                h_step.Add(Steps.ReadyToAuth, new StepDef("Utworzono plik e-deklaracji. ", "Aby zobaczyć plik e-deklaracji kliknij przycisk poniżej: ", new string[] { "Autoryzuj", "Sprawdź jaką wartość należy wpisać", "Pokaż XML" }));
                h_step.Add(Steps.Authorized, new StepDef("Autoryzowano plik e-deklaracji. ", "Aby zobaczyć autoryzowany plik e-deklaracji kliknij przycisk poniżej: ", new string[] { "Wyślij autoryzowaną deklarację", "", "Pokaż dokument" }));
                h_step.Add(Steps.AuthError, new StepDef("Błąd autoryzacji. ", "Aby zobaczyć plik e-deklaracji kliknij przycisk poniżej: ", new string[] { "Autoryzuj", "Sprawdź jaką wartość należy wpisać", "pokaż XML" }));
                h_step.Add(Steps.CreatedSignOnly, new StepDef("Utworzono plik e-deklaracji. ", "Aby zobaczyć plik e-deklaracji kliknij przycisk poniżej: ", new string[] { "Dalej >", "", "Pokaż XML" }));
                h_step.Add(Steps.ReadyToSign, new StepDef("Utworzono plik e-deklaracji. ", "Aby zobaczyć plik e-deklaracji kliknij przycisk poniżej: ", new string[] { "Podpisz cyfrowo", "", "Pokaż XML" }));
                h_step.Add(Steps.Signed, new StepDef("Podpisano plik e-deklaracji. ", "Aby zobaczyć podpisany plik e-deklaracji kliknij przycisk poniżej: ", new string[] { "Wyślij podpisaną deklarację", "", "Pokaż dokument" }));
                h_step.Add(Steps.SignError, new StepDef("Błąd podpisu. ", "Aby zobaczyć plik e-deklaracji kliknij przycisk poniżej: ", new string[] { "Podpisz cyfrowo", "", "Pokaż XML" }));
                h_step.Add(Steps.SendSignedError, new StepDef("Błąd wysyłki podpisanego pliku e-deklaracji. ", "Aby zobaczyć podpisany plik e-deklaracji kliknij przycisk poniżej: ", new string[] { "Wyślij podpisaną deklarację", "", "Pokaż dokument" }));
                h_step.Add(Steps.SendAuthError, new StepDef("Błąd wysyłki autoryzowanego pliku  e-deklaracji. ", "Aby zobaczyć autoryzowany plik e-deklaracji kliknij przycisk poniżej: ", new string[] { "Wyślij autoryzowaną deklarację", "", "Pokaż dokument" }));
                h_step.Add(Steps.Sent, new StepDef("Wysłano plik  e-deklaracji. ", "Aby zobaczyć plik e-deklaracji kliknij przycisk poniżej: ", new string[] { "Pobierz UPO", "", "Pokaż dokument" }));
                h_step.Add(Steps.UpoError, new StepDef("Błąd pobrania UPO wysłanej e-deklaracji. ", "Aby zobaczyć plik e-deklaracji kliknij przycisk poniżej: ", new string[] { "Pobierz UPO", "", "Pokaż dokument" }));
                h_step.Add(Steps.AllDone, new StepDef("Dokument złożony. ", "", new string[] { "Wyślij w trybie roboczym", "", "Pokaż UPO" }));
            }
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
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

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
            this.pnlFooter = new System.Windows.Forms.Panel();
            this.lblRodzajpodpisu = new System.Windows.Forms.Label();
            this.cmbRodzajPodpisu = new System.Windows.Forms.ComboBox();
            this.btnWeryfikuj = new System.Windows.Forms.Button();
            this.btnZapisz = new System.Windows.Forms.Button();
            this.chkTryb = new System.Windows.Forms.CheckBox();
            this.btnAnuluj = new System.Windows.Forms.Button();
            this.btnAkcja = new System.Windows.Forms.Button();
            this.btnPokazXML = new System.Windows.Forms.Button();
            this.lblPezPodpisu1 = new System.Windows.Forms.Label();
            this.pnlInfo = new System.Windows.Forms.Panel();
            this.txtInfo = new System.Windows.Forms.TextBox();
            this.panelAutoryzuj.SuspendLayout();
            this.pnlFooter.SuspendLayout();
            this.pnlInfo.SuspendLayout();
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
            this.panelAutoryzuj.Size = new System.Drawing.Size(790, 47);
            this.panelAutoryzuj.TabIndex = 13;
            // 
            // btnBezPodpisu
            // 
            this.btnBezPodpisu.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Right))));
            this.btnBezPodpisu.Location = new System.Drawing.Point(586, 16);
            this.btnBezPodpisu.Name = "btnBezPodpisu";
            this.btnBezPodpisu.Size = new System.Drawing.Size(196, 24);
            this.btnBezPodpisu.TabIndex = 5;
            this.btnBezPodpisu.Text = "Kwota autoryzująca";
            this.btnBezPodpisu.Click += new System.EventHandler(this.btnBezPodpisu_Click);
            // 
            // txtKwota
            // 
            this.txtKwota.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Right))));
            this.txtKwota.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.txtKwota.Location = new System.Drawing.Point(481, 18);
            this.txtKwota.Name = "txtKwota";
            this.txtKwota.Size = new System.Drawing.Size(100, 20);
            this.txtKwota.TabIndex = 8;
            this.txtKwota.KeyPress += new KeyPressEventHandler(txtKwota_KeyPress);
            // 
            // lblPezPodpisu2
            // 
            this.lblPezPodpisu2.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left))));
            this.lblPezPodpisu2.Location = new System.Drawing.Point(0, 0);
            this.lblPezPodpisu2.Name = "lblPezPodpisu2";
            this.lblPezPodpisu2.Padding = new System.Windows.Forms.Padding(8, 0, 0, 0);
            this.lblPezPodpisu2.Size = new System.Drawing.Size(295, 37);
            this.lblPezPodpisu2.TabIndex = 7;
            this.lblPezPodpisu2.Text = "Suma przychodów w rozliczeniu za rok ubiegły:";
            this.lblPezPodpisu2.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // pnlFooter
            // 
            this.pnlFooter.Controls.Add(this.lblRodzajpodpisu);
            this.pnlFooter.Controls.Add(this.cmbRodzajPodpisu);
            this.pnlFooter.Controls.Add(this.btnWeryfikuj);
            this.pnlFooter.Controls.Add(this.btnZapisz);
            this.pnlFooter.Controls.Add(this.chkTryb);
            this.pnlFooter.Controls.Add(this.btnAnuluj);
            this.pnlFooter.Controls.Add(this.btnAkcja);
            this.pnlFooter.Controls.Add(this.btnPokazXML);
            this.pnlFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlFooter.Location = new System.Drawing.Point(0, 168);
            this.pnlFooter.Name = "pnlFooter";
            this.pnlFooter.Size = new System.Drawing.Size(790, 72);
            this.pnlFooter.TabIndex = 14;
            // 
            // lblRodzajpodpisu
            // 
            this.lblRodzajpodpisu.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.lblRodzajpodpisu.AutoSize = true;
            this.lblRodzajpodpisu.Location = new System.Drawing.Point(334, 14);
            this.lblRodzajpodpisu.Name = "lblRodzajpodpisu";
            this.lblRodzajpodpisu.Size = new System.Drawing.Size(119, 13);
            this.lblRodzajpodpisu.TabIndex = 17;
            this.lblRodzajpodpisu.Text = "Wybierz rodzaj podpisu:";
            // 
            // cmbRodzajPodpisu
            // 
            this.cmbRodzajPodpisu.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.cmbRodzajPodpisu.FormattingEnabled = true;
            this.cmbRodzajPodpisu.Location = new System.Drawing.Point(463, 11);
            this.cmbRodzajPodpisu.Name = "cmbRodzajPodpisu";
            this.cmbRodzajPodpisu.Size = new System.Drawing.Size(126, 21);
            this.cmbRodzajPodpisu.TabIndex = 16;
            this.cmbRodzajPodpisu.SelectedIndexChanged += new System.EventHandler(this.cmbRodzajPodpisu_SelectedIndexChanged);
            // 
            // btnWeryfikuj
            // 
            this.btnWeryfikuj.Location = new System.Drawing.Point(216, 8);
            this.btnWeryfikuj.Name = "btnWeryfikuj";
            this.btnWeryfikuj.Size = new System.Drawing.Size(98, 24);
            this.btnWeryfikuj.TabIndex = 14;
            this.btnWeryfikuj.Text = "Weryfikuj";
            this.btnWeryfikuj.Visible = false;
            this.btnWeryfikuj.Click += new System.EventHandler(this.btnWeryfikuj_Click);
            // 
            // btnZapisz
            // 
            this.btnZapisz.Location = new System.Drawing.Point(112, 8);
            this.btnZapisz.Name = "btnZapisz";
            this.btnZapisz.Size = new System.Drawing.Size(98, 24);
            this.btnZapisz.TabIndex = 13;
            this.btnZapisz.Text = "Zapisz jako plik";
            this.btnZapisz.Visible = false;
            this.btnZapisz.Click += new System.EventHandler(this.btnZapisz_Click);
            // 
            // chkTryb
            // 
            this.chkTryb.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Right))));
            this.chkTryb.Location = new System.Drawing.Point(598, 41);
            this.chkTryb.Name = "chkTryb";
            this.chkTryb.Size = new System.Drawing.Size(90, 24);
            this.chkTryb.TabIndex = 11;
            this.chkTryb.Text = "Tryb testowy";
            this.chkTryb.CheckedChanged += new System.EventHandler(this.chkTryb_CheckedChanged);
            // 
            // btnAnuluj
            // 
            this.btnAnuluj.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Right))));
            this.btnAnuluj.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnAnuluj.Location = new System.Drawing.Point(710, 40);
            this.btnAnuluj.Name = "btnAnuluj";
            this.btnAnuluj.Size = new System.Drawing.Size(72, 24);
            this.btnAnuluj.TabIndex = 0;
            this.btnAnuluj.Text = "Zamknij";
            // 
            // btnAkcja
            // 
            this.btnAkcja.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Right))));
            this.btnAkcja.Location = new System.Drawing.Point(598, 8);
            this.btnAkcja.Name = "btnAkcja";
            this.btnAkcja.Size = new System.Drawing.Size(184, 24);
            this.btnAkcja.TabIndex = 3;
            this.btnAkcja.Text = "Akcja";
            this.btnAkcja.Click += new System.EventHandler(this.btnAkcja_Click);
            // 
            // btnPokazXML
            // 
            this.btnPokazXML.Location = new System.Drawing.Point(8, 8);
            this.btnPokazXML.Name = "btnPokazXML";
            this.btnPokazXML.Size = new System.Drawing.Size(98, 24);
            this.btnPokazXML.TabIndex = 9;
            this.btnPokazXML.Text = "Pokaż XML";
            this.btnPokazXML.Visible = false;
            this.btnPokazXML.Click += new System.EventHandler(this.btnPokazXML_Click);
            // 
            // lblPezPodpisu1
            // 
            this.lblPezPodpisu1.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblPezPodpisu1.Location = new System.Drawing.Point(0, 0);
            this.lblPezPodpisu1.Name = "lblPezPodpisu1";
            this.lblPezPodpisu1.Padding = new System.Windows.Forms.Padding(8, 0, 0, 0);
            this.lblPezPodpisu1.Size = new System.Drawing.Size(790, 32);
            this.lblPezPodpisu1.TabIndex = 18;
            this.lblPezPodpisu1.Text = "Przygotowana deklaracja może być przesłana bez podpisu cyfrowego.";
            // 
            // pnlInfo
            // 
            this.pnlInfo.Controls.Add(this.txtInfo);
            this.pnlInfo.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlInfo.Location = new System.Drawing.Point(0, 91);
            this.pnlInfo.Name = "pnlInfo";
            this.pnlInfo.Padding = new System.Windows.Forms.Padding(12, 0, 0, 0);
            this.pnlInfo.Size = new System.Drawing.Size(790, 77);
            this.pnlInfo.TabIndex = 20;
            // 
            // txtInfo
            // 
            this.txtInfo.BackColor = System.Drawing.SystemColors.Control;
            this.txtInfo.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtInfo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtInfo.Location = new System.Drawing.Point(12, 0);
            this.txtInfo.Margin = new System.Windows.Forms.Padding(0);
            this.txtInfo.Multiline = true;
            this.txtInfo.Name = "txtInfo";
            this.txtInfo.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtInfo.Size = new System.Drawing.Size(778, 77);
            this.txtInfo.TabIndex = 20;
            // 
            // WizzardCtrl
            // 
            this.Controls.Add(this.pnlInfo);
            this.Controls.Add(this.pnlFooter);
            this.Controls.Add(this.panelAutoryzuj);
            this.Controls.Add(this.lblPezPodpisu1);
            this.Name = "WizzardCtrl";
            this.Size = new System.Drawing.Size(790, 240);
            this.panelAutoryzuj.ResumeLayout(false);
            this.panelAutoryzuj.PerformLayout();
            this.pnlFooter.ResumeLayout(false);
            this.pnlFooter.PerformLayout();
            this.pnlInfo.ResumeLayout(false);
            this.pnlInfo.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// True when every feeder's Ostatnia_akcja equals the first one's. It needs feeders to be
        /// non-null and non-empty, and SetStep calls it only after its null check.
        /// </summary>
        bool AreSelectedSame()
        {
            Action firstAction = feeders[0].Ostatnia_akcja;
            foreach (JupiterFeeder feeder in feeders)
            {
                if (feeder.Ostatnia_akcja != firstAction)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Maps the working-mode flags onto the test-mode checkbox. All Tryb_roboczy true gives
        /// Unchecked, all false gives Checked, and a mix gives Indeterminate. Example: flags true
        /// and false give Indeterminate, and no feeders gives Unchecked.
        /// </summary>
        CheckState GetCheckState()
        {
            if (feeders == null) return CheckState.Unchecked;
            bool trybsame = feeders[0].Tryb_roboczy;
            foreach (JupiterFeeder feeder in feeders)
            {
                if (feeder.Tryb_roboczy != trybsame) return CheckState.Indeterminate;
            }
            return trybsame ? CheckState.Unchecked : CheckState.Checked;
        }
        

        /// <summary>
        /// Replaces the step table with the JPK texts. The table has no New, CreatedAuth,
        /// ReadyToAuth or Authorized entries, so e-declaration steps must not be drawn while it is
        /// loaded.
        /// </summary>
        public void FillJPKSteps()
        {
            h_step.Clear();
            h_step.Add(Steps.CreatedSignOnly, new StepDef("Utworzono plik JPK. ", "Aby zobaczyć plik JPK kliknij przycisk poniżej: ", new string[] { "Dalej >", "", "Pokaż XML" }));
            h_step.Add(Steps.Verified, new StepDef("Zweryfikowano plik JPK. ", "Aby zobaczyć plik JPK kliknij przycisk poniżej: ", new string[] { "Dalej >", "", "Pokaż XML" }));
            h_step.Add(Steps.VerifError, new StepDef("Błąd weryfikacji pliku JPK. ", "Sprawdź przyczyny błędu poniżej: ", new string[] { "Dalej >", "", "Pokaż XML" }));
            h_step.Add(Steps.ReadyToSign, new StepDef("Zweryfikowano plik JPK. ", "Aby zobaczyć plik JPK kliknij przycisk poniżej: ", new string[] { "Podpisz cyfrowo", "", "Pokaż XML" }));
            h_step.Add(Steps.Signed, new StepDef("Podpisano plik. ", "Aby zobaczyć podpisany plik kliknij przycisk poniżej: ", new string[] { "Wyślij plik JPK", "", "Pokaż dokument" }));
            h_step.Add(Steps.SignError, new StepDef("Błąd podpisu. ", "Aby zobaczyć plik JPK kliknij przycisk poniżej: ", new string[] { "Podpisz cyfrowo", "", "Pokaż XML" }));
            h_step.Add(Steps.SendSignedError, new StepDef("Błąd wysyłki pliku. ", "Aby zobaczyć podpisany plik kliknij przycisk poniżej: ", new string[] { "Wyślij plik JPK", "", "Pokaż dokument" }));
            h_step.Add(Steps.Sent, new StepDef("Wysłano plik JPK. ", "Aby zobaczyć plik JPK kliknij przycisk poniżej: ", new string[] { "Pobierz UPO", "", "Pokaż dokument" }));
            h_step.Add(Steps.UpoError, new StepDef("Błąd pobrania UPO wysłanego pliku JPK. ", "Aby zobaczyć plik JPK kliknij przycisk poniżej: ", new string[] { "Pobierz UPO", "", "Pokaż dokument" }));
            h_step.Add(Steps.AllDone, new StepDef("Dokument złożony. ", "", new string[] { "Wyślij w trybie roboczym", "", "Pokaż UPO" }));
        }
        /// <summary>
        /// Redraws the control for an e-declaration step and stores the step in wizzard_step.
        /// Visibility follows the step and the selection size, czy_autoryzacja is recomputed, and
        /// captions come from h_step. With one feeder the info text includes its context data and
        /// its latest known status.
        /// </summary>
        public void SetStep(Steps step)
        {
            wizzard_step = step;
            // The save and verify buttons belong to JPK mode, so every e-declaration step hides
            // them.
            btnZapisz.Visible = false;
            btnWeryfikuj.Visible = false;
            if (feeders == null)
            {
                panelAutoryzuj.Visible = false;
                lblPezPodpisu1.Visible = false;
                txtInfo.Visible = true;
                txtInfo.Text = "Proszę wybrać formularz z listy. ";
                chkTryb.Visible = false;
                btnAkcja.Visible = false;
                btnPokazXML.Visible = false;
                cmbRodzajPodpisu.Visible = false;
                lblRodzajpodpisu.Visible = false;

                return;
            }
            // Mixed last actions lead here even when the caller passed a concrete step, so a mixed
            // selection never shows the action buttons.
            if (step == Steps.Different || !AreSelectedSame())
            {
                panelAutoryzuj.Visible = false;
                lblPezPodpisu1.Visible = false;
                txtInfo.Visible = true;
                txtInfo.Text = "Uwaga! \r\nWybrane formularze mają różny stan. Proszę zawęzić wybór do rozliczeń w jednakowym stanie.";
                chkTryb.Visible = false;
                btnAkcja.Visible = false;
                btnPokazXML.Visible = false;
                cmbRodzajPodpisu.Visible = false;
                lblRodzajpodpisu.Visible = false;
                return;
            }
            // The XML viewer works on a single feeder. At AllDone it is offered only when the
            // first feeder is in working mode.
            btnPokazXML.Visible = IsPokazXMLButtonVisible(step, feeders[0].Tryb_roboczy) && (feeders.Length == 1);
            // At AllDone the "Wyślij w trybie roboczym" button shows only when every feeder was
            // sent in test mode. Only that case lets the PobraneUPO branch of btnAkcja_Click
            // resend them.
            btnAkcja.Visible =  (step != Steps.AllDone || GetCheckState() ==  CheckState.Checked);

            // The signing method can be changed only before a signature or an authorization
            // succeeds.
            cmbRodzajPodpisu.Visible = (step == Steps.CreatedAuth || step == Steps.ReadyToAuth || step == Steps.AuthError || step == Steps.CreatedSignOnly || step == Steps.ReadyToSign || step == Steps.SignError);
            lblRodzajpodpisu.Visible = cmbRodzajPodpisu.Visible;
            if (feeders.Length == 1)
            {
                panelAutoryzuj.Visible = (step == Steps.ReadyToAuth || step == Steps.AuthError);
                if (panelAutoryzuj.Visible)
                {                                        
                    // The amount label joins the feeder name with a caption read from the help
                    // file.
                    lblPezPodpisu2.Text = feeders[0].nazwa +"\n" + GetCaptionFromHelp(feeders[0])+":";
                }
                // czy_autoryzacja is true only when the feeder allows amount authorization and the
                // step is CreatedAuth or SignError. FillRodzajPodpisu reads it to decide whether
                // "Autoryzacja kwotą" is offered.
                lblPezPodpisu1.Visible = feeders[0].autoryzacja && (step == Steps.CreatedAuth || step == Steps.SignError);
                czy_autoryzacja = feeders[0].autoryzacja && (step == Steps.CreatedAuth || step == Steps.SignError);
            }
            else
            {
                panelAutoryzuj.Visible = false;
                lblPezPodpisu1.Visible = false;

                if (feeders.Length > 1)
                {
                    panelAutoryzuj.Visible = (step == Steps.ReadyToAuth || step == Steps.AuthError);
                    string names = "";
                    bool checkautfunctions = true;
                    // Builds a comma-separated name list, e.g. "A" then "A, B". It clears
                    // checkautfunctions if any feeder lacks autoryzacja, so amount authorization
                    // is offered only when all of them allow it.
                    foreach (JupiterFeeder f in feeders)
                    {
                        if (names.Length > 0) names += ", " + f.nazwa;
                        else names += f.nazwa;
                        if (!f.autoryzacja) checkautfunctions = false;
                    }
                    if (panelAutoryzuj.Visible)
                    {
                        // The caption comes from the first feeder's year alone.
                        lblPezPodpisu2.Text = names + "\n" + GetCaptionFromHelp(feeders[0]) + ":";
                    }
                    lblPezPodpisu1.Visible = checkautfunctions && (step == Steps.CreatedAuth || step == Steps.SignError);
                    czy_autoryzacja = checkautfunctions && (step == Steps.CreatedAuth || step == Steps.SignError);
                }
                
            }
            // The mode can be changed only just before sending; after a send error the box stays
            // visible but locked. Writing CheckState can raise chkTryb_CheckedChanged, and because
            // the state is derived from the feeders, any value the handler writes back matches
            // what they already hold.
            chkTryb.Enabled = (step == Steps.Signed || step == Steps.Authorized);
            chkTryb.Visible = (step == Steps.Signed || step == Steps.SendSignedError || step == Steps.Authorized || step == Steps.SendAuthError);
            chkTryb.CheckState = GetCheckState();
            // Throws KeyNotFoundException if the step has no entry in the table currently loaded.
            StepDef currentStep = h_step[step];
            btnAkcja.Text = currentStep.Labels[0];
            btnBezPodpisu.Text = currentStep.Labels[1];
            btnPokazXML.Text = currentStep.Labels[2];
            string newtext;
            if (feeders.Length == 1) 
            {
                // Status precedence: a non-empty processor send_status comes first, then the
                // stored UPO status, then the stored send status. Each pair is shown only when
                // both its number and its description are non-null.
                newtext = feeders[0].DataKontekstowa + "\r\n" + currentStep.Info1;
                if (!feeders[0].Processor.send_status.Equals(""))
                {
                    newtext += "\r\nStatus dokumentu: " + feeders[0].Processor.send_status + "\r\n" + feeders[0].Processor.send_status_opis + "\r\n";
                }
                else if (feeders[0].Ostatnia_wysylka != null)
                {
                    if (feeders[0].Ostatnia_wysylka.status_upo_nr != null && feeders[0].Ostatnia_wysylka.status_upo_opis != null)
                    {
                        newtext += "\r\nStatus dokumentu: " + feeders[0].Ostatnia_wysylka.status_upo_nr + "\r\n" + feeders[0].Ostatnia_wysylka.status_upo_opis + "\r\n";
                    }
                    else if (feeders[0].Ostatnia_wysylka.status_nr != null && feeders[0].Ostatnia_wysylka.status_opis != null)
                    {
                        newtext += "\r\nStatus dokumentu: " + feeders[0].Ostatnia_wysylka.status_nr + "\r\n" + feeders[0].Ostatnia_wysylka.status_opis + "\r\n";
                    }
                }
                if (step == Steps.UpoError || step == Steps.Sent)
                {
                    // When the UPO status number is "414" and the feeder was not digitally signed,
                    // the list is locked and a nested SetStep switches to ReadyToAuth. With
                    // wizzard_step then ReadyToAuth, the Wyslana case of btnAkcja_Click resets and
                    // re-authorizes the feeder instead of fetching the UPO.
                    if (feeders[0].Ostatnia_wysylka != null && feeders[0].Ostatnia_wysylka.status_upo_nr == "414" && !feeders[0].podpis_cyfrowy)
                    {
                        cmbRodzajPodpisu.Enabled = false;
                        SetStep(Steps.ReadyToAuth);
                    }
                }
                // The hint naming the XML button is added only when that button is shown and is
                // not the UPO viewer.
                if (btnPokazXML.Visible && btnPokazXML.Text != "Pokaż UPO")
                {
                        newtext += currentStep.Info2+"\""+btnPokazXML.Text+"\"";
                }
                    txtInfo.Text = newtext;
            }
            else
            {
                newtext = currentStep.Info1;
                // Polish plural for the count: 2 to 4 take "formularze" and 5 or more take
                // "formularzy". For example, 3 gives "Wybrano 3 formularze." and 7 gives "Wybrano
                // 7 formularzy.". Only counts of two or more reach this branch, since an empty
                // array already fails in AreSelectedSame.
                if (feeders.Length <= 4)
                {
                    txtInfo.Text = newtext + "\r\nWybrano " + feeders.Length + " formularze.";
                }
                else
                {
                    txtInfo.Text = newtext + "\r\nWybrano " + feeders.Length + " formularzy.";
                }

            }
        }

        /// <summary>
        /// JPK counterpart of SetStep, drawn from the single support object. It never checks for
        /// mixed states and always clears czy_autoryzacja. It shows the save and verify buttons
        /// only before a successful verification.
        /// </summary>
        public void SetStepJPK(Steps step)
        {
            wizzard_step = step;
            if (support == null)
            {
                panelAutoryzuj.Visible = false;
                lblPezPodpisu1.Visible = false;
                txtInfo.Visible = false;
                txtInfo.Text = "";
                chkTryb.Visible = false;
                btnAkcja.Visible = false;
                btnPokazXML.Visible = false;
                btnZapisz.Visible = false;
                btnWeryfikuj.Visible = false;
                cmbRodzajPodpisu.Visible = false;
                lblRodzajpodpisu.Visible = false;
                return;
            }
            lblPezPodpisu1.Visible = false;
            panelAutoryzuj.Visible = false;
            btnPokazXML.Visible = IsPokazXMLButtonVisibleJPK(step, support.Tryb_roboczy);
            btnZapisz.Visible = (step == Steps.CreatedSignOnly || step == Steps.VerifError);
            btnWeryfikuj.Visible = (step == Steps.CreatedSignOnly || step == Steps.VerifError);
            // In JPK mode the AllDone resend is offered only when the file was sent in test mode,
            // that is with Tryb_roboczy false.
            btnAkcja.Visible = (step != Steps.AllDone || !support.Tryb_roboczy);
            cmbRodzajPodpisu.Visible = (step == Steps.Verified || step == Steps.ReadyToSign || step == Steps.SignError);
            lblRodzajpodpisu.Visible = (step == Steps.Verified || step == Steps.ReadyToSign || step == Steps.SignError);
            // With UkryjTestowy the test mode is hidden and forced off. If the box was checked,
            // unchecking it raises chkTryb_CheckedChanged, which sets support.Tryb_roboczy to
            // true.
            if (support.UkryjTestowy)
            {
                chkTryb.Enabled = false;
                chkTryb.Visible = false;
                chkTryb.CheckState = CheckState.Unchecked;
            }
            else
            {
                // Otherwise the mode can be changed only at ReadyToSign, the last step before
                // signing and sending.
                chkTryb.Enabled = (step == Steps.ReadyToSign);
                chkTryb.Visible = (step == Steps.ReadyToSign || step == Steps.SignError);
                chkTryb.CheckState = support.Tryb_roboczy ? CheckState.Unchecked : CheckState.Checked;
            }
            czy_autoryzacja = false;
            StepDef currentStep = h_step[step];
            btnAkcja.Text = currentStep.Labels[0];
            btnBezPodpisu.Text = currentStep.Labels[1];
            btnPokazXML.Text = currentStep.Labels[2];
            string newtext = support.DataKontekstowa + "\r\n" + currentStep.Info1;
            if (!support.send_status.Equals(""))
            {
                newtext += "\r\nStatus dokumentu: " + support.send_status + "\r\n" + support.send_status_opis + "\r\n";
            }
            else if (support.Ostatnia_wysylka != null)
            {
                if (support.Ostatnia_wysylka.status_upo_nr != null && support.Ostatnia_wysylka.status_upo_opis != null)
                {
                    newtext += "\r\nStatus dokumentu: " + support.Ostatnia_wysylka.status_upo_nr + "\r\n" + support.Ostatnia_wysylka.status_upo_opis + "\r\n";
                }
                else if (support.Ostatnia_wysylka.status_nr != null && support.Ostatnia_wysylka.status_opis != null)
                {
                    newtext += "\r\nStatus dokumentu: " + support.Ostatnia_wysylka.status_nr + "\r\n" + support.Ostatnia_wysylka.status_opis + "\r\n";
                }
            }
            if (btnPokazXML.Text != "Pokaż UPO")
            {
                newtext += currentStep.Info2+ "\"" + btnPokazXML.Text + "\"";
            }
            // At VerifError txtInfo keeps the validation messages that Weryfikacja wrote, instead
            // of the step text.
            if (step != Steps.VerifError)
            {
                txtInfo.Text = newtext;
            }
        }
        /// <summary>
        /// Runs the step that follows the stored action on every selected feeder, with the control
        /// disabled and a progress form advanced once per finished feeder. With breakOnError the
        /// loop stops at the first failure; otherwise every feeder is tried and any failure counts.
        /// It then draws nextStepError on failure, or nextStepOk on success unless that is None,
        /// and returns true when something failed.
        /// </summary>
        private bool RunActionOnAll(Action action, bool breakOnError, Steps nextStepError, Steps nextStepOk)
        {
            bool error = false;
            Enabled = false;
            ProgressForm pf = new ProgressForm();
            pf.Init(action, feeders.Length, TopLevelControl);
            foreach (JupiterFeeder feeder in feeders)
            {
                switch (action)
                {
                    case Action.Nowa:
                        if (!feeder.Processor.UtworzEdeklaracje()) error = true;
                        break;
                    case Action.Utworzona:
                        // wizzard_step picks the operation: signing on ReadyToSign or SignError,
                        // or authorizing with the amount in txtKwota on ReadyToAuth or AuthError.
                        // On CreatedSignOnly or CreatedAuth neither branch runs, so the call only
                        // advances. podpis_cyfrowy records which method succeeded, and
                        // PrepareWizzard and the "414" check in SetStep read it.
                        if (wizzard_step == Steps.ReadyToSign || wizzard_step==Steps.SignError)
                        {
                            if (feeder.Processor.PodpiszEdeklaracje()) feeder.podpis_cyfrowy = true;
                            else error = true;
                        }
                        else if (wizzard_step == Steps.ReadyToAuth || wizzard_step == Steps.AuthError)
                        {
                            if (feeder.Processor.Autoryzuj(txtKwota.Text)) feeder.podpis_cyfrowy = false;
                            else error = true;
                        }
                        break;
                    case Action.Podpisana:
                        if (!feeder.Processor.SendSignedDoc()) error = true;
                        break;
                    case Action.Autoryzowana:
                        if (!feeder.Processor.SendUnsignedDoc()) error = true;
                        break;
                    case Action.Wyslana:
                        // A ReadyToAuth step under a sent document comes from the "414" switch in
                        // SetStep. The feeder is reset and authorized again.
                        if (wizzard_step == Steps.ReadyToAuth)
                        {
                            feeder.Reset();
                            if (feeder.Processor.Autoryzuj(txtKwota.Text)) feeder.podpis_cyfrowy = false;
                            else error = true;
                        }
                        else
                        {
                            // Success is judged by a non-empty UPO stored on the last submission,
                            // not by a return value.
                            feeder.Processor.PobierzUPO();
                            if (feeder.Ostatnia_wysylka == null || feeder.Ostatnia_wysylka.Upo == null || feeder.Ostatnia_wysylka.Upo.Length <= 0) error = true;
                        }
                        break;
                    // btnAkcja_Click turns PobraneUPO into Wyslana, Podpisana or Autoryzowana
                    // before calling, so this case only guards.
                    case Action.PobraneUPO:
                        throw new Exception("Internal error nr 789");
                    default:
                        break;
                }
                // With breakOnError a failing feeder leaves the loop before the progress form
                // advances for it.
                if (error)
                {
                    if (breakOnError) break;
                }
                pf.Proceed();
            }
            pf.Close();
            Enabled = true;
            // A nextStepOk of None leaves the redraw to the caller, as the Nowa case does by
            // reassigning Feeders.
            if (error) SetStep(nextStepError);
            else if (nextStepOk!=Steps.None) SetStep(nextStepOk);
            return error;
        }

        /// <summary>
        /// JPK counterpart of RunActionOnAll for the single support object, with no progress form.
        /// Each case chains processor calls with ||, so a later call runs only when every earlier
        /// one returned true.
        /// </summary>
        private bool RunActionOnAllJPK(Action action, bool breakOnError, Steps nextStepError, Steps nextStepOk)
        {
            bool error = false;
            Enabled = false;
            switch (action)
            {
                case Action.Utworzona:
                    Weryfikacja();
                    // A passing validation advances the stored action to Zweryfikowana. A failing
                    // one leads to VerifError, with Weryfikacja's messages left in txtInfo.
                    if (Weryfikacja()) support.Ostatnia_akcja = Action.Zweryfikowana;
                    else error = true;
                    break;
                case Action.Zweryfikowana:
                    if (wizzard_step == Steps.Verified)
                    {
                        SetStep(Steps.ReadyToSign);
                    }
                    else if (wizzard_step == Steps.ReadyToSign || wizzard_step == Steps.SignError)
                        {
                            // GenerateOneTime256BitKey, CreateEncryptedJPK, CreateInitUpload and
                            // Sign run in this order and stop at the first that returns false.
                            // czy_ePUAP, set from the signature-type list, is passed to Sign.
                            if (!support.Processor.GenerateOneTime256BitKey() || !support.Processor.CreateEncryptedJPK() || !support.Processor.CreateInitUpload() || !support.Processor.Sign(czy_ePUAP)) error = true;
                        }
                    break;
                case Action.Podpisana:
                    // InitUploadSigned, PutBlob and FinishUpload run in order and stop at the
                    // first false result.
                    if (!support.Processor.InitUploadSigned() || !support.Processor.PutBlob() || !support.Processor.FinishUpload()) error = true;
                    break;
                case Action.Wyslana:
                    // As for e-declarations, success means a non-empty UPO is stored once Status
                    // has run.
                    support.Processor.Status();
                    if (support.Ostatnia_wysylka == null || support.Ostatnia_wysylka.Upo == null || support.Ostatnia_wysylka.Upo.Length <= 0) error = true;
                    break;
                case Action.PobraneUPO:
                    throw new Exception("Internal error nr 789");
                default:
                    break;
            }
            Enabled = true;
            if (error) SetStepJPK(nextStepError);
            else if (nextStepOk != Steps.None) SetStepJPK(nextStepOk);
            return error;
        }
        /// <summary>
        /// Main button handler. It dispatches on the stored last action, uses wizzard_step to tell
        /// apart steps that share that action, and shows a wait cursor until done. JPK mode hands
        /// over to AkcjaClickJPK; e-declaration mode first refuses a selection with mixed states.
        /// </summary>
        private void btnAkcja_Click(object sender, EventArgs e)
        {
            Cursor = Cursors.WaitCursor;
            if (support == null)
            {
                Action firstAction = feeders[0].Ostatnia_akcja;
                foreach (JupiterFeeder feeder in feeders)
                {
                    if (feeder.Ostatnia_akcja != firstAction)
                    {
                        MessageBox.Show("Nie można wykonać akcji, ponieważ wybrane rozliczenia mają różny stan");
                        PrepareWizzard();
                        Cursor = Cursors.Default;
                        return;
                    }
                }
            }
            else
            {
                Action action = support.Ostatnia_akcja;
                // As below, the Sent and UpoError steps of PobraneUPO fetch the UPO again.
                if (action == Action.PobraneUPO && (wizzard_step == Steps.Sent || wizzard_step == Steps.UpoError)) action = Action.Wyslana;
                AkcjaClickJPK(action);
                Cursor = Cursors.Default;
                return;
            }
            Action commonAction = feeders[0].Ostatnia_akcja;
            // PobraneUPO without a stored UPO is shown as Sent or UpoError, whose "Pobierz UPO"
            // fetches the UPO again.
            if (commonAction == Action.PobraneUPO && (wizzard_step == Steps.Sent || wizzard_step == Steps.UpoError)) commonAction = Action.Wyslana;
            switch (commonAction)
            {
                case Action.Nowa:
                    // Returns the wizard to its stored state, with the signature-type list
                    // rebuilt for it, only when creation succeeded for every feeder. A failure
                    // leads to CreateError.
                    if (!RunActionOnAll(commonAction, false, Steps.CreateError, Steps.None)) Feeders = feeders;
                    break;
                case Action.Utworzona:
                    // Utworzona transitions, given as error step then success step:
                    // CreatedSignOnly gives itself then ReadyToSign, ReadyToSign or SignError give
                    // SignError then Signed, CreatedAuth gives itself then ReadyToAuth, and
                    // ReadyToAuth or AuthError give AuthError then Authorized. The two Created
                    // steps only move forward.
                    if (wizzard_step == Steps.CreatedSignOnly)
                    {
                        RunActionOnAll(commonAction, true, Steps.CreatedSignOnly, Steps.ReadyToSign);
                    }
                    else if (wizzard_step == Steps.ReadyToSign || wizzard_step == Steps.SignError)
                    {
                        RunActionOnAll(commonAction, true, Steps.SignError, Steps.Signed);
                    }
                    else if (wizzard_step == Steps.CreatedAuth)
                    {
                        RunActionOnAll(commonAction, true, Steps.CreatedAuth, Steps.ReadyToAuth);
                    }
                    else if (wizzard_step == Steps.ReadyToAuth || wizzard_step == Steps.AuthError)
                    {
                        RunActionOnAll(commonAction, true, Steps.AuthError, Steps.Authorized);
                    }
                    break;
                case Action.Podpisana:
                    // A successful send by either path lands on Sent, whose button fetches the
                    // UPO.
                    RunActionOnAll(commonAction, true, Steps.SendSignedError, Steps.Sent);
                    break;
                case Action.Autoryzowana:
                    RunActionOnAll(commonAction, true, Steps.SendAuthError, Steps.Sent);
                    break;
                case Action.Wyslana:
                    // After the "414" switch the same Wyslana action re-authorizes instead of
                    // fetching the UPO.
                    if (wizzard_step == Steps.ReadyToAuth)
                    {
                        RunActionOnAll(commonAction, true, Steps.AuthError, Steps.Authorized);
                    }
                    else
                    {
                        RunActionOnAll(commonAction, true, Steps.UpoError, Steps.AllDone);
                    }
                    break;
                case Action.PobraneUPO:
                    Action action = Action.None;
                    // Chooses one resend action for the whole selection. Every feeder must already
                    // hold a UPO and be in test mode, and all must share podpis_cyfrowy. Example:
                    // two signed feeders sent in test mode give Podpisana, while one signed and
                    // one authorized feeder give None and the warning below.
                    foreach (JupiterFeeder feeder in feeders)
                    {
                        // Feeders are switched to working mode only after this loop accepts all
                        // of them, so a refused resend leaves every mode as it was.
                        if (feeder.Ostatnia_wysylka.Upo != null && !feeder.Tryb_roboczy)
                        {
                            if (feeder.podpis_cyfrowy)
                            {
                                if (action == Action.None || action == Action.Podpisana)
                                {
                                    action = Action.Podpisana;
                                    continue;
                                }
                                else
                                {
                                    action = Action.None;
                                    break;
                                }
                            }
                            if (action == Action.None || action == Action.Autoryzowana)
                            {
                                action = Action.Autoryzowana;
                                continue;
                            }                            
                                action = Action.None;
                                break;                            
                        }
                        else
                        {
                            action = Action.None;
                            break;
                        }
                    }
                    // Every feeder is switched to working mode before the goto, so the send below
                    // runs with Tryb_roboczy true.
                    if (action != Action.None)
                        foreach (JupiterFeeder feeder in feeders)
                            feeder.Tryb_roboczy = true;
                    if (action == Action.Podpisana)
                    {
                        commonAction = Action.Podpisana;
                        goto case Action.Podpisana;
                    }
                    if (action == Action.Autoryzowana)
                    {
                        commonAction = Action.Autoryzowana;
                        goto case Action.Autoryzowana;
                    }        
                    MessageBox.Show("Nie można wykonać akcji, ponieważ wybrane rozliczenia mają różny stan");
                    PrepareWizzard();
                    // Any other combination is refused, and the wizard is redrawn from the stored
                    // state.
                    break;
                default:
                    break;
            }

            Cursor = Cursors.Default;
        }
        /// <summary>
        /// JPK dispatch on the stored action. Utworzona verifies, and Zweryfikowana moves from
        /// Verified to ReadyToSign or signs from ReadyToSign or SignError. Podpisana uploads, and
        /// Wyslana fetches the UPO.
        /// </summary>
        private void AkcjaClickJPK(Action commonAction)
        {
            switch (commonAction)
            {
                case Action.Utworzona:
                    RunActionOnAllJPK(commonAction, true, Steps.VerifError, Steps.Verified);
                    break;
                case Action.Zweryfikowana:
                    if (wizzard_step == Steps.Verified)
                    {
                        RunActionOnAllJPK(commonAction, true, Steps.Verified, Steps.ReadyToSign);
                         
                    }
                    else if (wizzard_step == Steps.ReadyToSign || wizzard_step == Steps.SignError)
                    {
                        RunActionOnAllJPK(commonAction, true, Steps.SignError, Steps.Signed);
                    }
                    break;
                case Action.Podpisana:
                    RunActionOnAllJPK(commonAction, true, Steps.SendSignedError, Steps.Sent);
                    break;
                case Action.Wyslana:
                    RunActionOnAllJPK(commonAction, true, Steps.UpoError, Steps.AllDone);
                    break;
                case Action.PobraneUPO:
                    Action action = Action.None;
                    // Resend in working mode. The stored statuses are cleared so SetStepJPK shows
                    // none of the old ones, the stored action goes back to Zweryfikowana and
                    // Verified is drawn. The Zweryfikowana case, seeing wizzard_step Verified,
                    // then advances to ReadyToSign. Without a UPO, or when already in working
                    // mode, nothing happens.
                    if (support.Ostatnia_wysylka.Upo != null && !support.Tryb_roboczy)
                    {
                        support.Tryb_roboczy = true;
                        support.Ostatnia_akcja = Action.Zweryfikowana;
                        action = Action.Zweryfikowana;
                        support.Ostatnia_wysylka.status_nr = null;
                        support.Ostatnia_wysylka.status_opis = null;
                        support.Ostatnia_wysylka.status_upo_nr = null;
                        support.Ostatnia_wysylka.status_upo_opis = null;
                        
                    }
                    else
                    {
                        action = Action.None;
                        break;
                    }
                    if (action == Action.Zweryfikowana)
                    {
                        commonAction = Action.Zweryfikowana;
                        SetStepJPK(Steps.Verified);
                        goto case Action.Zweryfikowana;
                    }
                    else
                    {
                        MessageBox.Show("Nie można wykonać akcji.");
                        PrepareWizzardJPK();
                        return;
                    }
                // Autoryzowana has no JPK handling.
                case Action.Autoryzowana:
                    break;
                default:
                    break;
            }


        }
        /// <summary>
        /// The second button acts on its current caption. On CreatedAuth it moves to ReadyToAuth;
        /// elsewhere it opens the help entry for the first feeder's year.
        /// </summary>
        private void btnBezPodpisu_Click(object sender, EventArgs e)
        {
            if (wizzard_step == Steps.CreatedAuth)
            {

                SetStep(Steps.ReadyToAuth);
                return;
            }
            if (feeders != null && feeders.Length > 0)
            {
                
                ShowHelp(feeders[0]);

            }
        }
        /// <summary>
        /// Reads the amount label from the help XML, from the komunikat whose id is
        /// "autoryzacja_edeklaracji_" followed by the feeder's RokBiezacy, taking its tytul
        /// attribute. Any exception, a missing node or attribute, or empty node text keeps the
        /// default "Kwota autoryzująca".
        /// </summary>
        private string GetCaptionFromHelp(JupiterFeeder feeder)
        {
            string caption = null;
            string id = "autoryzacja_edeklaracji_" + feeder.RokBiezacy;
            caption = "Kwota autoryzująca";
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(IAppType.GetAppType().GetHelpPath());
                XmlNode node = null;
                node = xmlDocument.SelectSingleNode("//komunikaty/komunikat[(@id='" + id + "')]");
                if (node != null && node.InnerText != "" && node.Attributes.GetNamedItem("tytul") != null)
                {
                    caption = node.Attributes.GetNamedItem("tytul").InnerText;
                }
            }
            catch (Exception){ }
            return caption;
        }

        /// <summary>
        /// Uses the same lookup as GetCaptionFromHelp but shows the result to the user. A missing
        /// or unreadable file and a missing entry each get their own message. A found entry opens a
        /// non-modal PomocFrm with the entry's inner XML, titled by tytul or "Pomoc"; pomoc keeps a
        /// reference to the latest window only.
        /// </summary>
        private void ShowHelp(JupiterFeeder feeder) 
        {
            string id = "autoryzacja_edeklaracji_" + feeder.RokBiezacy;
            XmlDocument xmlDocument = new XmlDocument();
            try
            {
                xmlDocument.Load(IAppType.GetAppType().GetHelpPath());
            }
            catch (Exception)
            {
                MessageBox.Show("Brak pliku pomocy kontekstowej. Skontaktuj się z serwisem.");
                return;
            }

            try
            {
                XmlNode node = xmlDocument.SelectSingleNode("//komunikaty/komunikat[(@id='" + id + "')]");
                if (node != null && node.InnerText != "")
                {
                    string title = "Pomoc";
                    if (node.Attributes.GetNamedItem("tytul") != null)
                    {
                        title = node.Attributes.GetNamedItem("tytul").InnerText;
                    }
                    pomoc = new PomocFrm();
                    pomoc.Text = title;
                    pomoc.ShowHelp(node.InnerXml);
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
        /// Returns false only at AllDone for a test-mode submission. Elsewhere the button is
        /// offered, including at AllDone in working mode, where its caption reads "Pokaż UPO".
        /// </summary>
        private bool IsPokazXMLButtonVisible(Steps step, bool tryb_roboczy)
        {
            if (step == Steps.AllDone)
            {
                return tryb_roboczy;
            }
            return true;
        }

        /// <summary>
        /// In JPK mode AllDone hides the button only when the file was sent in test mode and
        /// UkryjTestowy hides test mode.
        /// </summary>
        private bool IsPokazXMLButtonVisibleJPK(Steps step, bool tryb_roboczy)
        {
            if (step == Steps.AllDone)
            {
                if (!tryb_roboczy && support.UkryjTestowy) return false;
                return true;
            }
            return true;
        }

        /// <summary>
        /// Opens the viewer modally on support in JPK mode, or otherwise on the first feeder;
        /// SetStep shows this button only for a single selection.
        /// </summary>
        private void btnPokazXML_Click(object sender, EventArgs e)
        {
            Cursor = Cursors.WaitCursor;
            if (support == null)
            {
                XMLOutput xoutput = new XMLOutput(feeders[0]);
                xoutput.ShowDialog();
                xoutput.Dispose();
            }
            else
            {
                XMLOutput xoutput = new XMLOutput(support);
                xoutput.ShowDialog();
                xoutput.Dispose();
            }
            Cursor = Cursors.Default;
        }

        private void chkTryb_CheckedChanged(object sender, EventArgs e)
        {
            // Checked means test mode, which is the opposite of Tryb_roboczy. Indeterminate only
            // shows feeders in mixed modes, so it changes none of them.
            if (chkTryb.CheckState == CheckState.Indeterminate) return;
            bool tryb = chkTryb.Checked;
            // A user change writes one mode to support in JPK mode, or to every selected feeder
            // otherwise, so afterwards they all share it.
            if (support != null)
            {
                support.Tryb_roboczy = !tryb;
            }
            else
                foreach (JupiterFeeder feeder in feeders)
                {
                    feeder.Tryb_roboczy = !tryb;
                }

        }

        /// <summary>
        /// Formats local time with a custom pattern. The "/" in such a pattern is replaced by the
        /// current culture's date separator, so the separator between year, month and day follows
        /// the culture rather than always being a slash.
        /// </summary>
        public string Now()
        {
            return string.Format("{0:yyyy/MM/dd HH:mm:ss}", DateTime.Now);
        }

        /// <summary>
        /// Accepts a plain amount with at most two decimals, after swapping the current decimal
        /// separator for ".". With separator ",", "123,45" becomes "123.45" and matches, and "12,"
        /// matches, while "1,234" and ",5" do not.
        /// </summary>
        private static bool IsNumeric(string number)
        {
            number = number.Replace(DecimalSeparator().ToString(), ".");
            Regex reg = new Regex(@"^\d+\.?\d{0,2}$");
            return reg.Match(number).Success;
        }
        
        /// <summary>
        /// Returns the first character of the current culture's decimal separator, e.g. ',' under
        /// Polish formatting and '.' under the invariant culture.
        /// </summary>
        public static char DecimalSeparator()
        {
            CultureInfo ci = CultureInfo.CurrentCulture;
            NumberFormatInfo nfi = (NumberFormatInfo)ci.NumberFormat.Clone();
            return nfi.NumberDecimalSeparator.ToCharArray()[0];
        }

        /// <summary>
        /// Filters single keystrokes for txtKwota, letting digits, backspace and the decimal
        /// separator pass. Each key is judged alone; the resulting text as a whole is not checked
        /// here.
        /// </summary>
        private static bool CheckForNumeric(char ch)
        {
            int number = ch;
            if (number < 48 || number > 57) //sprawdza czy wprowadzony charakter nie jest cyfrą od 0 do 9
            {
                if (number != 8 && ch != DecimalSeparator()) // jeżeli nie jest, to sprawdza czy nie został wprowadzony klawisz backspace "8" oraz czy nie został wprowadzony odpowiedni znak rozdzielający (zl.gr.)
                {

                    return false; // zwraca, że wprowadzony znak nie jest odpowiedni
                }
            }
            return true;
        }

        /// <summary>
        /// Encodes the string's UTF-8 bytes as Base64, e.g. "ab" (bytes 0x61, 0x62) gives "YWI=".
        /// Any failure, including a null argument failing at s.Length, is rethrown as an Exception
        /// whose message starts with "stringToBase64 error: ".
        /// </summary>
        public string stringToBase64(string s)
        {
            try
            {
                byte[] values = new byte[s.Length];
                values = UTF8Encoding.UTF8.GetBytes(s);
                return Convert.ToBase64String(values);
            }
            catch (Exception exception)
            {
                
                throw new Exception("stringToBase64 error: " + exception.Message);
            }
        }
        /// <summary>
        /// Derives the step from the feeders' stored state and draws it; feeders with different
        /// last actions give Different. Within Utworzona all must share podpis_cyfrowy (signed
        /// gives CreatedSignOnly, otherwise CreatedAuth). Within PobraneUPO all must agree on
        /// holding a UPO (AllDone) or not (Sent). A disagreement yields Different, which SetStep
        /// shows as the mixed-state warning, and with no feeders it draws None.
        /// </summary>
        public void PrepareWizzard()
        {
            if (feeders != null)
            {
                Action commonAction = feeders[0].Ostatnia_akcja;
                Steps commonNextStep =  feeders[0].podpis_cyfrowy ? Steps.CreatedSignOnly : Steps.CreatedAuth;
                Steps commonUpoStep = (feeders[0].Ostatnia_wysylka != null && feeders[0].Ostatnia_wysylka.Upo != null) ? Steps.AllDone : Steps.Sent;
                foreach (JupiterFeeder feeder in feeders)
                {
                    if (feeder.Ostatnia_akcja != commonAction)
                    {
                        SetStep(Steps.Different);
                        return;
                    }
                    Steps nextStep = feeder.podpis_cyfrowy ? Steps.CreatedSignOnly : Steps.CreatedAuth;
                    if (nextStep != commonNextStep) commonNextStep = Steps.Different;
                    Steps upoStep = (feeder.Ostatnia_wysylka != null && feeder.Ostatnia_wysylka.Upo != null) ? Steps.AllDone : Steps.Sent;
                    if (upoStep != commonUpoStep) commonUpoStep = Steps.Different;
                }
                switch (commonAction)
                {
                    case Action.Nowa:
                        SetStep(Steps.New);
                        break;
                    case Action.Utworzona:
                        SetStep(commonNextStep);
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
                        SetStep(commonUpoStep);
                        break;
                    default:
                        SetStep(Steps.New);
                        break;

                }
                return;
            }
            SetStep(Steps.None);
        }


        /// <summary>
        /// JPK counterpart for the single support object. PobraneUPO gives AllDone when a UPO is
        /// stored and Sent otherwise.
        /// </summary>
        public void PrepareWizzardJPK()
        {
            if (support != null)
            {
                Action commonAction = support.Ostatnia_akcja;
                Steps commonUpoStep = (support.Ostatnia_wysylka != null && support.Ostatnia_wysylka.Upo != null) ? Steps.AllDone : Steps.Sent;
                switch (commonAction)
                {
                    case Action.Utworzona:
                        SetStepJPK(Steps.CreatedSignOnly);
                        break;
                    case Action.Zweryfikowana:
                        SetStepJPK(Steps.Verified);
                        break;

                    case Action.Podpisana:
                        SetStepJPK(Steps.Signed);
                        break;
                    case Action.Wyslana:
                        SetStepJPK(Steps.Sent);
                        break;
                    case Action.PobraneUPO:
                        SetStepJPK(commonUpoStep);
                        break;
                    default:
                        SetStepJPK(Steps.New);
                        break;

                }
                return;
            }
            SetStepJPK(Steps.None);
        }

        private void txtKwota_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Rejected characters are marked handled, so the TextBox does not insert them.
            if (!CheckForNumeric(e.KeyChar))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Saves support.JPK_content_xml as indented UTF-8 without a byte-order mark, proposing
        /// JPK_name as the file name. FilterIndex 2 preselects "All files", and the using block
        /// closes the file even if saving throws.
        /// </summary>
        private void btnZapisz_Click(object sender, EventArgs e)
        {
            SaveFileDialog saveFileDialog1 = new SaveFileDialog();
            saveFileDialog1.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*";
            saveFileDialog1.FilterIndex = 2;
            saveFileDialog1.RestoreDirectory = true;
            saveFileDialog1.DefaultExt = "xml";
            saveFileDialog1.FileName = support.JPK_name;
            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                using (XmlTextWriter writer = new XmlTextWriter(saveFileDialog1.FileName, new UTF8Encoding(false)))
                {
                    writer.Formatting = Formatting.Indented;
                    support.JPK_content_xml.Save(writer);
                }
            }
        }

        private void btnWeryfikuj_Click(object sender, EventArgs e)
        {
            Weryfikacja();            
        }

        /// <summary>
        /// Set by SetStep and cleared by SetStepJPK. It is true when amount authorization may be
        /// offered, which FillRodzajPodpisu turns into an extra list entry.
        /// </summary>
        bool czy_autoryzacja;

        /// <summary>
        /// Validates JPK_content_txt against the schema at JPK_schema_path. It shows the creation
        /// date followed by the validator's messages in txtInfo and returns the validator's success
        /// flag.
        /// </summary>
        private bool Weryfikacja()
        {
            string validation = null;
            SchemaValidator sv = new SchemaValidator();
            sv.Validate(support.JPK_content_txt, support.JPK_schema_path);
            validation = sv.validation;
            txtInfo.Text = support.data_wytworzenia+"\r\n"+validation;
            return sv.m_success;
        }
        /// <summary>
        /// Rebuilds the signature-type list, where value 1 is amount authorization, 2 a qualified
        /// signature and 3 the ePUAP trusted profile. E-declarations get 2 alone, or 1 before 2
        /// when czy_autoryzacja is set; JPK gets 2 and 3.
        /// </summary>
        private void FillRodzajPodpisu()
        {
            cmbRodzajPodpisu.Items.Clear();
            if (support == null)
            {
                if (!czy_autoryzacja)
                {
                    cmbRodzajPodpisu.Items.Add(new Item("Podpis kwalifikowany", 2));
                    
                }
                else if (czy_autoryzacja)
                {
                    cmbRodzajPodpisu.Items.Add(new Item("Autoryzacja kwotą", 1));
                    cmbRodzajPodpisu.Items.Add(new Item("Podpis kwalifikowany", 2));
                }
            }
            else
            {
                cmbRodzajPodpisu.Items.Add(new Item("Podpis kwalifikowany", 2));
                cmbRodzajPodpisu.Items.Add(new Item("Profil Zaufany ePUAP", 3));
               
            }
            // Selecting index 0 after Clear raises SelectedIndexChanged, so the first entry is
            // applied at once when the list is visible. For example, with czy_autoryzacja set this
            // draws CreatedAuth.
            cmbRodzajPodpisu.SelectedIndex = 0;
        }
        /// <summary>
        /// True only while the ePUAP entry is selected. RunActionOnAllJPK passes it to Sign.
        /// </summary>
        bool czy_ePUAP = false;

        private void cmbRodzajPodpisu_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Changes are ignored while the list is hidden, so only a visible list redraws the
            // wizard.
            if (!cmbRodzajPodpisu.Visible) return;
            Item selectedItem = (Item)cmbRodzajPodpisu.SelectedItem;
            switch (selectedItem.Value) {
                 // Amount authorization draws CreatedAuth and puts focus in the amount box.
                 case 1:
                    SetStep(Steps.CreatedAuth);
                    txtKwota.Select();
                    czy_ePUAP = false;
                    break;
                case 2:
                    // A qualified signature draws CreatedSignOnly for e-declarations, or Verified
                    // in JPK mode.
                    if (support == null)
                    {
                        SetStep(Steps.CreatedSignOnly);
                    }
                    else
                    {
                        SetStepJPK(Steps.Verified);
                    }
                    czy_ePUAP = false;
                    break;
                // Value 3 is added only to the JPK list.
                case 3:
                    SetStepJPK(Steps.Verified);
                    czy_ePUAP = true;
                   
                    break;
                default:
                    break;

            }
        }

       
      
    }
}
