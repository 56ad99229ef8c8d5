/*
 * A modal dialog gathers a remark, a text-height factor, an arc factor and a colour, then writes a
 * revision mark into the active AutoCAD drawing. The constructor receives the outline points and
 * the clicked point, and btn_ok_Click reads them with the form's fields in one transaction. That
 * click makes the remark layer current and outlines the points as a revision cloud. It then adds a
 * framed multileader from the nearest outline point to the clicked point. The chosen colour lives
 * only in pnl_color.BackColor; the preset list and the colour dialog both write it there.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using GARSATO.CoDesign.lib;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace GARSATO.CoDesign.forms
{
    /// <summary>
    /// The dialog has no control box, so only its two buttons close it. Only btn_ok_Click sets
    /// DialogResult to Yes; the cancel button just calls Close, which for a modal dialog reports
    /// Cancel.
    /// </summary>
    public class esmisRemarkHnd : Form
    {
        /// <summary>
        /// These are the outline vertices in drawing coordinates; only X and Y are used for the
        /// cloud. If the list is empty, FirstOrDefault in btn_ok_Click yields a default Point3d,
        /// the origin, as the leader's start.
        /// </summary>
        private System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d> Points;
        /// <summary>
        /// This point is where the leader ends and where the MText is placed.
        /// </summary>
        private Autodesk.AutoCAD.Geometry.Point3d Point3;
        private Button btn_ok;
        private Panel panel1;
        private Button btn_cancle;
        private Panel panel2;
        private ComboBox comboBox1;
        private ComboBox comboBox2;
        private Label label5;
        private TextBox txt_arcLength;
        private Label label4;
        private Label label3;
        private TextBox txt_lineheight;
        private Label label2;
        private TextBox txt_content;
        private Label label1;
        private System.ComponentModel.IContainer components = null;
        private string LayerName = config.RemarkLayerName;
        /// <summary>
        /// Index i here matches comboBox1 item i + 1, because bindColor puts a blank item at index
        /// 0.
        /// </summary>
        System.Collections.Generic.List<System.Drawing.Color> colors = new System.Collections.Generic.List<System.Drawing.Color>();
        private ColorDialog colorDialog1;
        /// <summary>
        /// Its BackColor is the colour btn_ok_Click applies. Nothing sets it at first, so it takes
        /// the ambient White of panel2 until the user picks a colour.
        /// </summary>
        private Panel pnl_color;

        /// <summary>
        /// InitializeComponent must run before bindColor, because bindColor configures comboBox1
        /// and fills it. comboBox2 is filled with the stock remark texts from FileHelper.
        /// </summary>
        public esmisRemarkHnd(System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d> points, Autodesk.AutoCAD.Geometry.Point3d point3)
        {
            this.Points = points;
            this.Point3 = point3;
            InitializeComponent();
            bindColor();
            comboBox2.Items.AddRange(FileHelper.GetFIleMarkContents());
        }
        private void btn_ok_Click(object sender, EventArgs e)
        {
            Color selectColor = pnl_color.BackColor;
            string text = txt_content.Text;//批阅内容
            // Both numeric fields are parsed with the current culture. Text that cannot be read as
            // a number is refused here, before the transaction opens, and the dialog stays open.
            double lineheight, arcLength;
            if (!double.TryParse(txt_lineheight.Text.Trim(), out lineheight) || !double.TryParse(txt_arcLength.Text.Trim(), out arcLength))
            {
                MessageBox.Show("请输入数字。");
                return;
            }
            // This is the fallback when the drawing has no multileader style. The value scales
            // both the cloud arc length and the MText width.
            double textheight = 4.0;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            Editor ed = null;
            if (doc != null)
            {
                ed = doc.Editor;
            }

            //判断图层是否存在
            //文字大小负责说是获取文对标高为标准设计的文本样式，从中获取文字大小信息
            Database db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            System.Collections.Generic.List<LayerTableRecord> layertablerecordList = new System.Collections.Generic.List<LayerTableRecord>();
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                DBDictionary allStyleDictionary = trans.GetObject(db.MLeaderStyleDictionaryId, OpenMode.ForRead) as DBDictionary;
                string styleName = "";
                ObjectId idStyle = ObjectId.Null;
                // Only the first entry in the dictionary's order is used; the break ends the loop
                // after one pass.
                foreach (Autodesk.AutoCAD.DatabaseServices.DBDictionaryEntry idEntry in allStyleDictionary)
                {
                    styleName = idEntry.Key;
                    idStyle = idEntry.Value;
                    break;
                }
                if (idStyle != ObjectId.Null)
                {
                    Autodesk.AutoCAD.DatabaseServices.MLeaderStyle mlStyle
                        = trans.GetObject(idStyle, OpenMode.ForRead) as MLeaderStyle;
                    if (mlStyle != null)
                    {
                        textheight = mlStyle.TextHeight;
                    }
                }
                // The layer table is opened for read here; UpgradeOpen below makes it writable.
                LayerTable layerTable = db.LayerTableId.GetObject(OpenMode.ForRead) as LayerTable;
                // The layer is created only when it is missing, so running the command again
                // reuses the existing layer.
                if (!layerTable.Has(LayerName))
                {
                    using (LayerTableRecord layerTableRecord = new LayerTableRecord())
                    {
                        layerTableRecord.Name = LayerName;
                        layerTable.UpgradeOpen();
                        layerTable.Add(layerTableRecord);
                        trans.AddNewlyCreatedDBObject(layerTableRecord, true);
                        layerTable.DowngradeOpen();
                    }
                }
                layerTable = db.LayerTableId.GetObject(OpenMode.ForWrite) as LayerTable;
                LayerTable lyTable = trans.GetObject(db.LayerTableId, OpenMode.ForWrite) as LayerTable;
                // Every layer record whose name equals LayerName is collected. The first one is
                // used below only to reach its database's block table.
                foreach (var id in lyTable)
                {
                    LayerTableRecord layer = trans.GetObject(id, OpenMode.ForWrite) as LayerTableRecord;
                    if (layer.Name == LayerName)
                    {
                        layertablerecordList.Add(layer);
                    }
                }
                //修改当前层为备注
                db.Clayer = layerTable[LayerName];
                //创建云线并改变颜色
                BlockTable bt = trans.GetObject(layertablerecordList[0].Database.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord btr = trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                ed.UpdateScreen();
                // Fewer than 2 points (the line mark) make no outline, so only the leader is drawn.
                if (Points.Count >= 2)
                {
                // Each point's Z is dropped; vertex i takes Points[i].X and Points[i].Y.
                Polyline poly = new Polyline();
                for (int i = 0; i < Points.Count; i++)
                {
                    poly.AddVertexAt(i, new Autodesk.AutoCAD.Geometry.Point2d(Points[i].X, Points[i].Y),
                        0, 0, 0);
                }
                poly.Closed = true;
                // A bulge of 0.1 on every vertex, closing segment included, turns each straight
                // side into a shallow arc before REVCLOUD converts it.
                for (int i = 0; i < poly.NumberOfVertices; ++i)
                {
                    poly.SetBulgeAt(i, 0.1);
                }

                ObjectId objId = btr.AppendEntity(poly);
                trans.AddNewlyCreatedDBObject(poly, true);
                SelectionSet acSSPrompt = SelectionSet.FromObjectIds(new ObjectId[] { objId });
                try
                {
                    // "a" sets the minimum and maximum arc length to the same value; "o" then
                    // converts the selected polyline, and "" ends the input. With the default
                    // height 4.0 and arc factor 2.0, each arc is 8.0. Any exception from the
                    // command is swallowed and the code goes on.
                    ed.Command("REVCLOUD", "a", textheight * arcLength, textheight * arcLength, "o", acSSPrompt, "");
                }
                catch { }
                // SelectLast returns the most recently added entity, taken here to be the cloud
                // REVCLOUD produced. It is cast to Polyline and recoloured.
                var result = ed.SelectLast();
                if (result.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
                {
                    var entity = trans.GetObject(result.Value[0].ObjectId, OpenMode.ForWrite);
                    if (entity != null)
                    {
                        Polyline polyline = (Polyline)entity;
                        polyline.Color = Autodesk.AutoCAD.Colors.Color.FromColor(selectColor);
                    }
                }
                poly.Color = Autodesk.AutoCAD.Colors.Color.FromColor(selectColor);
                }
                //第一个点为Points中距离点击点最近的点
                Autodesk.AutoCAD.Geometry.Point3d firstPoint = Points.OrderBy(p => Math.Pow(this.Point3.X - p.X, 2) + Math.Pow(this.Point3.Y - p.Y, 2)).FirstOrDefault();
                using (MLeader mleader = new MLeader())
                {
                    int leaderIndex = mleader.AddLeader();
                    int lineIndex = mleader.AddLeaderLine(leaderIndex);
                    mleader.AddFirstVertex(lineIndex, firstPoint);
                    mleader.AddLastVertex(lineIndex, this.Point3);
                    mleader.EnableFrameText = true;
                    mleader.EnableLanding = false; //禁止使用文本基线小线段
                    MText textContent = new MText();
                    // The wrap width is 60 text heights; with the default 4.0 the MText is 240
                    // units wide.
                    textContent.Width = textheight * 60;
                    textContent.Location = this.Point3;
                    //设置内容为文本  
                    mleader.ContentType = ContentType.MTextContent;

                    mleader.MText = textContent;
                    //在CAD的格式刷中 \H后面的数值是行距系数 
                    textContent.Contents = "{{\\H" + lineheight + "x; " + text + "}\\A5;\n\r" + UserHelper.GetUserName() + "@" + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "}";
                    textContent.Color = Autodesk.AutoCAD.Colors.Color.FromColor(selectColor);
                    mleader.MText = textContent;
                    mleader.Color = Autodesk.AutoCAD.Colors.Color.FromColor(selectColor);
                    btr.AppendEntity(mleader);
                    trans.AddNewlyCreatedDBObject(mleader, true);
                }
                // The layer, cloud and leader all join the drawing only on this commit. The form
                // closes with Yes only after it.
                trans.Commit();
            }
            this.DialogResult = System.Windows.Forms.DialogResult.Yes;
            this.Close();
        }
        private void btn_cancle_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void txt_lineheight_TextChanged(object sender, EventArgs e)
        {
            // A value that cannot be parsed and is not all digits keeps only its digits and points,
            // so "2a" becomes "2". The filtered text is written back, which fires this handler
            // again on the new value.
            string doubleText = txt_lineheight.Text.Trim();
            try
            {
                // The parse result is discarded; only a failure triggers filtering. "1.2.3" fails
                // to parse but has only digits and points, so it is written back unchanged.
                double d = Convert.ToDouble(doubleText);
            }
            catch
            {
                bool allDigits = System.Text.RegularExpressions.Regex.IsMatch(doubleText, @"^\d+$");
                if (!allDigits)
                {
                    doubleText = System.Text.RegularExpressions.Regex.Replace(doubleText, @"[^\d.]", "");
                    txt_lineheight.Text = doubleText;
                }
            }
        }

        /// <summary>
        /// Index 0 is the blank entry and leaves the current colour alone. Index 2, for example,
        /// maps to colors[1], Red.
        /// </summary>
        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if(comboBox1.SelectedIndex == 0)
            {
            }
            else
            {
                Color color = colors[comboBox1.SelectedIndex - 1];
                pnl_color.BackColor = color;
            }
        }
        /// <summary>
        /// 绑定颜色
        /// </summary>
        private void bindColor()
        {
            colors.Add(Color.White);
            colors.Add(Color.Red);
            colors.Add(Color.DeepPink);
            colors.Add(Color.Fuchsia);
            colors.Add(Color.Orange);
            colors.Add(Color.Coral);
            colors.Add(Color.Chocolate);
            colors.Add(Color.Yellow);
            colors.Add(Color.Goldenrod);
            colors.Add(Color.Gold);
            colors.Add(Color.Bisque);
            colors.Add(Color.Green);
            colors.Add(Color.ForestGreen);
            colors.Add(Color.DarkGreen);
            colors.Add(Color.Blue);
            colors.Add(Color.DodgerBlue);
            colors.Add(Color.DeepSkyBlue);
            colors.Add(Color.Indigo);
            colors.Add(Color.CadetBlue);
            colors.Add(Color.Cyan);
            colors.Add(Color.BlueViolet);
            colors.Add(Color.DarkOrchid);
            colors.Add(Color.DarkMagenta);

            this.comboBox1.DrawMode = DrawMode.OwnerDrawFixed;
            this.comboBox1.DrawItem += new DrawItemEventHandler(ComboBox1_DrawItem);
            comboBox1.Items.Add("");
            foreach (var color in colors)
            {
                comboBox1.Items.Add(ColorToChineseString(color));//将颜色转化为带颜色名。
            }
            comboBox1.SelectedIndex = 0;
        }

        /// <summary>
        /// The background and focus rectangle are drawn for every item. Index -1, when there is no
        /// item, stops there; index 0 stays blank. Other items get a 20-pixel swatch, with the name
        /// starting 22 pixels from the inset left edge.
        /// </summary>
        private void ComboBox1_DrawItem(object sender, DrawItemEventArgs e)
        {
            e.DrawBackground();
            e.DrawFocusRectangle();
            if (e.Index < 0) return;
            if(e.Index == 0)
            {
            }
            else
            {
                Color color = colors[e.Index - 1];
                Graphics g = e.Graphics;
                Rectangle rect = e.Bounds;
                rect.Inflate(-2, -2);
                Rectangle colorRect = new Rectangle(rect.Location, new Size(20, rect.Height));
                using (SolidBrush b = new SolidBrush(color))
                using (Pen pen = new Pen(e.ForeColor))
                using (Font font = new Font("宋体", 9f))
                using (SolidBrush textBrush = new SolidBrush(e.ForeColor))
                {
                    g.DrawRectangle(pen, colorRect);
                    g.FillRectangle(b, colorRect);
                    g.DrawString(ColorToChineseString(color), font, textBrush, rect.X + 22, rect.Y);
                }
            }
        }
        /// <summary>
        /// Each of the 23 preset colours maps to a Chinese name. Any other colour falls back to
        /// Color.Name.
        /// </summary>
        private string ColorToChineseString(System.Drawing.Color color)
        {
            string s = string.Empty;
            if (color == Color.Red) s = "红色";
            else if (color == System.Drawing.Color.White)
                s = "白色";
            else if (color == System.Drawing.Color.DeepPink)
                s = "深粉色";
            else if (color == System.Drawing.Color.Fuchsia)
                s = "紫红色";
            else if (color == System.Drawing.Color.Orange)
                s = "橙色";
            else if (color == System.Drawing.Color.Coral)
                s = "珊瑚色";
            else if (color == System.Drawing.Color.Chocolate)
                s = "巧克力色";
            else if (color == System.Drawing.Color.Yellow)
                s = "黄色";
            else if (color == System.Drawing.Color.Goldenrod)
                s = "金麒麟色";
            else if (color == System.Drawing.Color.Gold)
                s = "金色";
            else if (color == System.Drawing.Color.Bisque)
                s = "陶色";
            else if (color == System.Drawing.Color.Green)
                s = "绿色";
            else if (color == System.Drawing.Color.ForestGreen)
                s = "森林绿色";
            else if (color == System.Drawing.Color.DarkGreen)
                s = "深绿色";
            else if (color == System.Drawing.Color.Blue)
                s = "蓝色";
            else if (color == System.Drawing.Color.DodgerBlue)
                s = "闪蓝色";
            else if (color == System.Drawing.Color.DeepSkyBlue)
                s = "深天蓝色";
            else if (color == System.Drawing.Color.Indigo)
                s = "靛蓝色";
            else if (color == System.Drawing.Color.CadetBlue)
                s = "灰蓝色";
            else if (color == System.Drawing.Color.Cyan)
                s = "青色";
            else if (color == System.Drawing.Color.BlueViolet)
                s = "紫罗兰色";
            else if (color == System.Drawing.Color.DarkOrchid)
                s = "暗紫色";
            else if (color == System.Drawing.Color.DarkMagenta)
                s = "深品红色";
            else s = color.Name;
            return s;
        }

        /// <summary>
        /// The combo is reset to the blank entry first, so no preset looks selected. That selection
        /// changes no colour, and the dialog's colour then replaces the panel's.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            var result = colorDialog1.ShowDialog();
            if(result== DialogResult.OK)

            {
                comboBox1.SelectedIndex = 0;
                var color = colorDialog1.Color;
                pnl_color.BackColor = color;
            }
        }

        /// <summary>
        /// This has the same index-to-colour mapping as comboBox1_SelectedIndexChanged.
        /// </summary>
        private void comboBox1_SelectedIndexChanged_1(object sender, EventArgs e)
        {
            if (comboBox1.SelectedIndex == 0)
            {
            }
            else
            {
                Color color = colors[comboBox1.SelectedIndex - 1];
                pnl_color.BackColor = color;
            }
        }

        /// <summary>
        /// Picking a stock text replaces whatever is in the remark box instead of appending to it.
        /// </summary>
        private void comboBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            txt_content.Text = comboBox2.SelectedItem as string;
        }

        /// <summary>
        /// A click on the swatch opens the colour dialog. As in button2_Click, the blank preset is
        /// selected before the chosen colour is applied.
        /// </summary>
        private void pnl_color_MouseClick(object sender, MouseEventArgs e)
        {
            var result = colorDialog1.ShowDialog();
            if (result == DialogResult.OK)

            {
                comboBox1.SelectedIndex = 0;
                var color = colorDialog1.Color;
                pnl_color.BackColor = color;
            }
        }

        /// <summary>
        /// This filter matches txt_lineheight_TextChanged: unparsable text keeps only its digits
        /// and points.
        /// </summary>
        private void txt_arcLength_TextChanged(object sender, EventArgs e)
        {
            string doubleText = txt_arcLength.Text.Trim();
            try
            {
                double d = Convert.ToDouble(doubleText);
            }
            catch
            {
                bool allDigits = System.Text.RegularExpressions.Regex.IsMatch(doubleText, @"^\d+$");
                if (!allDigits)
                {
                    doubleText = System.Text.RegularExpressions.Regex.Replace(doubleText, @"[^\d.]", "");
                    txt_arcLength.Text = doubleText;
                }
            }
        }

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            // The components container is disposed only on an explicit Dispose, not on the
            // finaliser path.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
		/// <summary>
		/// The layout and event hookups are made here. Both numeric fields start at "2.0", which
		/// gives the defaults traced in btn_ok_Click.
		/// </summary>
		private void InitializeComponent()
        {
            btn_ok = new System.Windows.Forms.Button();
            panel1 = new System.Windows.Forms.Panel();
            btn_cancle = new System.Windows.Forms.Button();
            panel2 = new System.Windows.Forms.Panel();
            pnl_color = new System.Windows.Forms.Panel();
            comboBox1 = new System.Windows.Forms.ComboBox();
            comboBox2 = new System.Windows.Forms.ComboBox();
            label5 = new System.Windows.Forms.Label();
            txt_arcLength = new System.Windows.Forms.TextBox();
            label4 = new System.Windows.Forms.Label();
            label3 = new System.Windows.Forms.Label();
            txt_lineheight = new System.Windows.Forms.TextBox();
            label2 = new System.Windows.Forms.Label();
            txt_content = new System.Windows.Forms.TextBox();
            label1 = new System.Windows.Forms.Label();
            colorDialog1 = new System.Windows.Forms.ColorDialog();
            panel1.SuspendLayout();
            panel2.SuspendLayout();
            SuspendLayout();
            // 
            // btn_ok
            // 
            btn_ok.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            btn_ok.BackColor = System.Drawing.Color.LightSkyBlue;
            btn_ok.FlatAppearance.BorderSize = 0;
            btn_ok.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btn_ok.Font = new System.Drawing.Font("宋体", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(134)));
            btn_ok.ForeColor = System.Drawing.Color.White;
            btn_ok.Location = new System.Drawing.Point(227, 16);
            btn_ok.Name = "btn_ok";
            btn_ok.Size = new System.Drawing.Size(70, 25);
            btn_ok.TabIndex = 0;
            btn_ok.Text = "确定";
            btn_ok.UseVisualStyleBackColor = false;
            btn_ok.Click += new System.EventHandler(btn_ok_Click);
            // 
            // panel1
            // 
            panel1.BackColor = System.Drawing.Color.WhiteSmoke;
            panel1.Controls.Add(btn_cancle);
            panel1.Controls.Add(btn_ok);
            panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            panel1.Location = new System.Drawing.Point(0, 248);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(384, 53);
            panel1.TabIndex = 7;
            // 
            // btn_cancle
            // 
            btn_cancle.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            btn_cancle.BackColor = System.Drawing.Color.Gainsboro;
            btn_cancle.FlatAppearance.BorderSize = 0;
            btn_cancle.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btn_cancle.Font = new System.Drawing.Font("宋体", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(134)));
            btn_cancle.Location = new System.Drawing.Point(303, 16);
            btn_cancle.Name = "btn_cancle";
            btn_cancle.Size = new System.Drawing.Size(70, 25);
            btn_cancle.TabIndex = 1;
            btn_cancle.Text = "取消";
            btn_cancle.UseVisualStyleBackColor = false;
            btn_cancle.Click += new System.EventHandler(btn_cancle_Click);
            // 
            // panel2
            // 
            panel2.BackColor = System.Drawing.Color.White;
            panel2.Controls.Add(pnl_color);
            panel2.Controls.Add(comboBox1);
            panel2.Controls.Add(comboBox2);
            panel2.Controls.Add(label5);
            panel2.Controls.Add(txt_arcLength);
            panel2.Controls.Add(label4);
            panel2.Controls.Add(label3);
            panel2.Controls.Add(txt_lineheight);
            panel2.Controls.Add(label2);
            panel2.Controls.Add(txt_content);
            panel2.Controls.Add(label1);
            panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            panel2.Location = new System.Drawing.Point(0, 0);
            panel2.Name = "panel2";
            panel2.Size = new System.Drawing.Size(384, 301);
            panel2.TabIndex = 8;
            // 
            // pnl_color
            // 
            pnl_color.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            pnl_color.Location = new System.Drawing.Point(208, 184);
            pnl_color.Name = "pnl_color";
            pnl_color.Size = new System.Drawing.Size(47, 22);
            pnl_color.TabIndex = 13;
            pnl_color.MouseClick += new System.Windows.Forms.MouseEventHandler(pnl_color_MouseClick);
            // 
            // comboBox1
            // 
            comboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            comboBox1.FormattingEnabled = true;
            comboBox1.Location = new System.Drawing.Point(261, 184);
            comboBox1.Name = "comboBox1";
            comboBox1.Size = new System.Drawing.Size(109, 20);
            comboBox1.TabIndex = 10;
            comboBox1.SelectedIndexChanged += new System.EventHandler(comboBox1_SelectedIndexChanged);
            // 
            // comboBox2
            // 
            comboBox2.FormattingEnabled = true;
            comboBox2.Location = new System.Drawing.Point(206, 223);
            comboBox2.Name = "comboBox2";
            comboBox2.Size = new System.Drawing.Size(167, 20);
            comboBox2.TabIndex = 9;
            comboBox2.SelectedIndexChanged += new System.EventHandler(comboBox2_SelectedIndexChanged);
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new System.Drawing.Point(141, 226);
            label5.Name = "label5";
            label5.Size = new System.Drawing.Size(65, 12);
            label5.TabIndex = 8;
            label5.Text = "常用内容：";
            // 
            // txt_arcLength
            // 
            txt_arcLength.Location = new System.Drawing.Point(78, 184);
            txt_arcLength.Name = "txt_arcLength";
            txt_arcLength.Size = new System.Drawing.Size(43, 21);
            txt_arcLength.TabIndex = 7;
            txt_arcLength.Text = "2.0";
            txt_arcLength.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            txt_arcLength.TextChanged += txt_arcLength_TextChanged;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new System.Drawing.Point(13, 184);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(65, 12);
            label4.TabIndex = 6;
            label4.Text = "云线弧度：";
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new System.Drawing.Point(165, 187);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(41, 12);
            label3.TabIndex = 4;
            label3.Text = "颜色：";
            // 
            // txt_lineheight
            // 
            txt_lineheight.Location = new System.Drawing.Point(78, 222);
            txt_lineheight.Name = "txt_lineheight";
            txt_lineheight.Size = new System.Drawing.Size(43, 21);
            txt_lineheight.TabIndex = 3;
            txt_lineheight.Text = "2.0";
            txt_lineheight.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            txt_lineheight.TextChanged += new System.EventHandler(txt_lineheight_TextChanged);
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(13, 226);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(65, 12);
            label2.TabIndex = 2;
            label2.Text = "文字行高：";
            // 
            // txt_content
            // 
            txt_content.Location = new System.Drawing.Point(14, 29);
            txt_content.Multiline = true;
            txt_content.Name = "txt_content";
            txt_content.Size = new System.Drawing.Size(357, 133);
            txt_content.TabIndex = 1;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(13, 13);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(65, 12);
            label1.TabIndex = 0;
            label1.Text = "批阅内容：";
            // 
            // esmisRemarkHnd
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(384, 301);
            ControlBox = false;
            Controls.Add(panel1);
            Controls.Add(panel2);
            Name = "esmisRemarkHnd";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "插入修订云线";
            panel1.ResumeLayout(false);
            panel2.ResumeLayout(false);
            panel2.PerformLayout();
            ResumeLayout(false);
        }
    }
}
