/*
 * Lists each product in Engine.products as a radio button and commits the checked one through
 * Engine.SelectProduct. Products whose type, or any of whose communication methods, is Unknown are
 * rejected. The product list is read on first use and reused on later inits.
 */
using System.Windows.Forms;

namespace Alvotra.FirmwareManager.Pages
{
    class ChooseCurrentProduct : WizardPage
    {
        private RadioButton selectedRadioButton;

        public ChooseCurrentProduct() : base(PageId.ChooseCurrentProduct)
        {
            this.Text = "Choose the product you want to update";
        }

        protected override void OnPageInit()
        {
            Controls.Clear();

            AllowBack = false;

            if (Engine.products == null)
            {
                Engine.ReadProducts();
            }

            int tabIndex = 0;
            // An invisible label takes tab index 0, so the radio buttons get indices from 1 upward
            // in list order.
            Label hiddenLabel = new Label();
            hiddenLabel.TabIndex = tabIndex++;
            hiddenLabel.Visible = false;
            Controls.Add(hiddenLabel);

            int locy = 0;
            foreach (Product product in Engine.products)
            {
                RadioButton rb = new RadioButton();
                rb.Tag = product.Id;
                rb.Text = $"{product.Name}{(string.IsNullOrEmpty(product.Description) ? "" : $" ({product.Description})")}";
                rb.Location = new System.Drawing.Point(0, locy);
                rb.AutoCheck = true;
                // The handler is attached before Checked is set below, so the preselected button
                // is recorded in selectedRadioButton without a click.
                rb.CheckedChanged += radioButton_CheckedChanged;

                // The previously chosen product is checked again by matching Id. If nothing was
                // chosen before, the first button, at locy 0, is checked.
                if (Engine.SelectedProduct != null && Engine.SelectedProduct.Id == product.Id)
                {
                    rb.Checked = true;
                }
                else if (Engine.SelectedProduct == null && locy == 0)
                {
                    rb.Checked = true;
                }

                rb.Width = 500;
                rb.TabIndex = tabIndex++;
                Controls.Add(rb);
                locy += rb.Height;
            }
        }

        private void radioButton_CheckedChanged(object sender, System.EventArgs e)
        {
            var rb = sender as RadioButton;
            if (rb == null)
                return;

            if (rb.Checked)
                this.selectedRadioButton = rb;
        }

        protected override bool OnPageCommit()
        {
            // Tag holds the product Id string set in OnPageInit. The checks below read
            // Engine.SelectedProduct, not the Tag.
            Engine.SelectProduct((string)selectedRadioButton.Tag);

            if (Engine.SelectedProduct.ProductType == ProductType.Unknown)
            {
                MessageBox.Show("Unsupported product was chosen. Please update AlreTec to the latest version.", "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // One Unknown entry in the list is enough to refuse the product.
            if (Engine.SelectedProduct.CommunicationMethodList.Contains(CommunicationMethod.Unknown))
            {
                MessageBox.Show("Unsupported communication method was found. Please update AlreTec to the latest version.", "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        protected override void OnPageRollback()
        {

        }
    }
}
