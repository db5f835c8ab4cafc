/*
 * Collects a candidate's answer entries into an in-memory list shown in a DataGrid, then writes
 * them out as a one-sheet .xlsx workbook. Each save click turns the form fields into a ModelAnswer
 * with the next sequential ID, clears the per-entry fields and rebinds the grid. Delete removes
 * the selected row and renumbers the rows after it. Generating the card writes the workbook, then
 * empties the list and resets the counters. The close flag records whether the current list has
 * been written, and the Closing handler uses it to decide whether to ask before closing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using dcmview.Classes;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace dcmview.AssistWindows
{
    /// <summary>
    /// AnswerCard.xaml 的交互逻辑
    /// </summary>
    public partial class AnswerCard : Window
    {

        /// <summary>
        /// Entries in display order. Save and delete keep each entry's ID at its 1-based position
        /// as long as id matches the list length.
        /// </summary>
        List<ModelAnswer> modelanswer = new List<ModelAnswer>();
        /// <summary>
        /// True only after a successful workbook write. Any new entry sets it back to false, so
        /// closing then asks for confirmation.
        /// </summary>
        private bool close;
        public int id;
        /// <summary>
        /// Selected grid row index, which is -1 when nothing is selected. Delete checks it against
        /// the list bounds before using it.
        /// </summary>
        int dgidx;
        public string filepath { get => _filepath; set => _filepath = value; }
        private string _filepath;

        public System.Windows.Media.Imaging.BitmapEncoder bitmap { get => _bitmap; set => _bitmap = value; }
        private System.Windows.Media.Imaging.BitmapEncoder _bitmap;
        public AnswerCard()
        {
            InitializeComponent();
            _filepath = null;
            this.Closing += new System.ComponentModel.CancelEventHandler(answercard_close);
        }
        /// <summary>
        /// Closes without asking when the list has just been written. Otherwise a Yes answer lets
        /// the window close and No cancels it. The flag starts false, so a fresh window also asks.
        /// </summary>
        private void answercard_close(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (close == true)
            {
                e.Cancel = false;
                return;
            }
            if (MessageBox.Show("尚未保存答题卡，是否确认关闭？", "确认", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                e.Cancel = false;
                return;
            }
            e.Cancel = true;
        }
        private void dataGridModel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var dg = sender as DataGrid;
            dgidx = dg.SelectedIndex;

        }

        private void dataGridModel_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
           
        }

        private void btn_Update_Click(object sender, RoutedEventArgs e)
        {
            
        }

        private void btn_Delete_Click(object sender, RoutedEventArgs e)
        {
            if (dgidx < 0 || dgidx >= modelanswer.Count)
                return;
            // Removes one entry, and the loop renumbers only the entries after it. For example,
            // IDs 1,2,3 with row 1 deleted leave 1,2.
            modelanswer.RemoveRange(dgidx, 1);
            for (int i = dgidx; i < modelanswer.Count; i++)
            {
                modelanswer[i].ID = i + 1;
            }
            // A List raises no change notifications, so the source is cleared and reassigned to
            // make the grid rebuild its rows.
            dataGridModel.ItemsSource = null;
            dataGridModel.ItemsSource = modelanswer;
            // Keeps id equal to the list length so the next saved entry continues the sequence.
            id--;
        }


        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            ModelAnswer m = new ModelAnswer();
            // The counter is bumped before it is assigned, so the first entry after a reset gets
            // ID 1.
            id++;
            m.ID = id;
            m.KHH = txtKHH.Text;
            m.XM = txtXM.Text;
            m.SFZ = txtSFZ.Text;
            m.BH = txtBH.Text;
            m.CZ = txtCZ.Text;
            m.BZ = txtBZ.Text;
            m.HF1 = cb1.IsChecked;
            m.HF2 = cb2.IsChecked;
            m.HF3 = cb3.IsChecked;
            m.HJ1 = cb4.IsChecked;
            m.HJ2 = cb5.IsChecked;
            m.HJ3 = cb6.IsChecked;
            m.HJ4 = cb7.IsChecked;
            m.SH1 = cb8.IsChecked;
            m.SH2 = cb9.IsChecked;
            m.SH3 = cb10.IsChecked;
            m.SH4 = cb11.IsChecked;
            m.SH5 = cb12.IsChecked;
            m.PJ = cbPJ.Text;
            modelanswer.Add(m);
            close = false;
            // The summary texts are joined from the checked boxes, and each unchecked box adds a
            // single space. With only the first and third boxes checked, HF is "双面焊 " + " " +
            // "加垫板单面焊". These strings are what the workbook rows show.
            m.HF = (m.HF1 == true ? "双面焊 " : " ") + (m.HF2 == true ? "单面焊 " : " ") + (m.HF3 == true ? "加垫板单面焊" : " ");
            m.HJ = (m.HJ1 == true ? "手工焊 " : " ") + (m.HJ2 == true ? "埋弧焊 " : " ") + (m.HJ3 == true ? "氩弧焊 " : " ") + (m.HJ4 == true ? "电渣焊" : " ");
            m.SH = (m.SH1 == true ? "平焊 " : " ") + (m.SH2 == true ? "立焊 " : " ") + (m.SH3 == true ? "横焊 " : " ") + (m.SH4 == true ? "仰焊 " : " ") + (m.SH5 == true ? "全位置" : " ");
            // Clears only the per-entry fields. Candidate number, name and ID card text stay, so
            // consecutive entries share them.
            clearAC();
            dataGridModel.ItemsSource = null;
            dataGridModel.ItemsSource = modelanswer;
        }


        private void btnCreatAC_Click(object sender, RoutedEventArgs e)
        {
            // On cancel or write failure, the list, flag and form stay as they are so the user can
            // retry.
            if (!this.SaveAnswerExcel())
                return;
            close = true;
            this.modelanswer.Clear();
            this.clearall();
            MessageBox.Show("已生成答题卡！");          
        }

        //生成答题卡：考号、姓名、身份证、试卷，然后每条答案一行（与表格各列相同）；取消或写入失败时返回false
        private bool SaveAnswerExcel()
        {
            // When filepath is set, the dialog is skipped and that path is written directly.
            // Otherwise the default file name is the candidate number followed by the name.
            string path = filepath;
            if (path == null)
            {
                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = txtKHH.Text + txtXM.Text };
                if (dlg.ShowDialog() != true)
                    return false;
                path = dlg.FileName;
            }
            IWorkbook workbook = new XSSFWorkbook();
            ISheet sheet = workbook.CreateSheet("答题卡");
            // Row 0 takes candidate details from the text boxes at save time, not from the KHH, XM
            // and SFZ stored on each entry. Row 1 holds column titles, and entries start at row 2.
            WriteRow(sheet.CreateRow(0), "考号", txtKHH.Text, "姓名", txtXM.Text, "身份证", txtSFZ.Text, "试卷", txtPAPER.Text);
            WriteRow(sheet.CreateRow(1), "序号", "编号", "材质", "焊缝形式", "焊接方法", "施焊位置", "评级", "备注");
            for (int i = 0; i < modelanswer.Count; i++)
            {
                ModelAnswer m = modelanswer[i];
                WriteRow(sheet.CreateRow(i + 2), m.ID.ToString(), m.BH, m.CZ, m.HF, m.HJ, m.SH, m.PJ, m.BZ);
            }
            try
            {
                // FileMode.Create replaces an existing file. Any failure opening or writing it is
                // shown to the user and reported as false.
                using (System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    workbook.Write(fs);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法保存答题卡：" + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes each value into consecutive cells starting at column 0.
        /// </summary>
        private static void WriteRow(IRow row, params string[] values)
        {
            for (int i = 0; i < values.Length; i++)
                row.CreateCell(i).SetCellValue(values[i]);
        }

        /// <summary>
        /// Resets the counter and selection along with the list and unbinds the grid, so the next
        /// card starts numbering at 1.
        /// </summary>
        private void clearall()
        {
            id = 0;
            this.dgidx = 0;
            this.modelanswer.Clear();
            this.dataGridModel.ItemsSource = null;
        }

        private void clearAC()
        {
            this.txtBH.Text = String.Empty;
            this.txtCZ.Text = String.Empty;
            this.txtBZ.Text = String.Empty;
            this.cb1.IsChecked = false;
            this.cb2.IsChecked = false;
            this.cb3.IsChecked = false;
            this.cb4.IsChecked = false;
            this.cb5.IsChecked = false;
            this.cb6.IsChecked = false;
            this.cb7.IsChecked = false;
            this.cb8.IsChecked = false;
            this.cb9.IsChecked = false;
            this.cb10.IsChecked = false;
            this.cb11.IsChecked = false;
            this.cb12.IsChecked = false;
            this.cbPJ.Text = String.Empty;
        }
    }
}
