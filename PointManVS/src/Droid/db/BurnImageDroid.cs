/*
 * Reads image files, scales them down to a pixel cap, draws overlays on them and saves the result
 * as PNG or JPEG. It also renders PDF pages to image files and builds a filled-in PDF from a JDF
 * form. SizeBmp is the shared decoder: Burn draws the compass, the note and the annotations in
 * that order onto the bitmap it returns, and BurnJdf2Pdf uses it to load each page background.
 * BurnJdf2Pdf then draws field values and annotations on each page. BurnCompass and BurnNote queue
 * their drawing on the main thread and block the calling thread until it finishes. SizeBurn, Burn,
 * BurnPdf and BurnJdf2Pdf log exceptions through App.e and do not rethrow them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using System.Threading;

using Xamarin.Forms;

using PointManVS.db;
using PointManVS.model;
using PointManVS.utils;

using HtmlAgilityPack;
using PointManVS.Droid.ui;

namespace PointManVS.Droid.db
{
    /// <summary>
    /// Android implementation of the BurnImage overrides. All drawing goes onto an
    /// Android.Graphics.Canvas backed by a mutable ARGB_8888 bitmap, which is then compressed to a
    /// file or placed on a PDF page.
    /// </summary>
    class BurnImageDroid : BurnImage
    {
        /// <summary>
        /// Decodes szImageFileIn, subsampled so it stays under the pixel cap, and returns a new
        /// mutable bitmap that the caller must Recycle. oSize receives the file's full dimensions,
        /// not the decoded ones, so callers can relate the two sizes. Returns null after logging if
        /// anything throws.
        /// </summary>
        public Android.Graphics.Bitmap SizeBmp(String szImageFileIn, int nWidth, ref Xamarin.Forms.Size oSize)
        {
            try
            {
                // At 4 bytes per ARGB_8888 pixel, this cap keeps a decoded bitmap near 16 MB.
                int nMaxPixels = 4000000; // 2000 x 2000

                // get height and width
                var options = new Android.Graphics.BitmapFactory.Options();
                // With InJustDecodeBounds set, DecodeFile reads only the header and fills
                // OutWidth/OutHeight without allocating pixels.
                options.InJustDecodeBounds = true;
                Android.Graphics.BitmapFactory.DecodeFile(szImageFileIn, options);
                oSize.Width = options.OutWidth;
                oSize.Height = options.OutHeight;

                // find the sample size
                int nScale = 1;
                // Increments the scale until pixels divided by scale squared fit the cap. For 4000
                // x 3000 = 12,000,000: scale 1 is too large, and scale 2 gives 3,000,000, which
                // ends the loop.
                while ((options.OutWidth * options.OutHeight * (1 / Math.Pow(nScale, 2)) > nMaxPixels))
                {
                    nScale++;
                }
                Android.Graphics.Bitmap decodedBmp = null;
                if (nScale > 1)
                {
                    // The sample size used is the value the loop found. In the 4000 x 3000
                    // example, InSampleSize becomes 2 and the image is decoded at 2000 x 1500.
                    options = new Android.Graphics.BitmapFactory.Options();
                    // A fresh Options object is used above because the first one still has
                    // InJustDecodeBounds set, and with it the decode would return no pixels.
                    options.InSampleSize = nScale;
                    decodedBmp = Android.Graphics.BitmapFactory.DecodeFile(szImageFileIn, options);
                }
                else
                {
                    decodedBmp = Android.Graphics.BitmapFactory.DecodeFile(szImageFileIn);
                }

                var paint = new Android.Graphics.Paint();
                paint.AntiAlias = true;

                Android.Graphics.Bitmap output = null;
                // With -1, the decoded bitmap is copied onto a new ARGB_8888 bitmap. BitmapFactory
                // returns an immutable bitmap by default, and a Canvas can only draw onto a
                // mutable one.
                if (nWidth == -1)
                {
                    output = Android.Graphics.Bitmap.CreateBitmap(decodedBmp.Width, decodedBmp.Height, Android.Graphics.Bitmap.Config.Argb8888);

                    Android.Graphics.Canvas cv = new Android.Graphics.Canvas(output);
                    cv.DrawBitmap(decodedBmp, 0, 0, paint);
                    decodedBmp.Recycle();
                }
                else
                {
                    // Any nWidth other than -1 takes this branch. The height is width / (width /
                    // height), so it equals the decoded height. For 2000 x 1500, the ratio is
                    // 1.333 and 2000 / 1.333 = 1500, so the output has the decoded bitmap's size.
                    float fRatio = (((float)decodedBmp.Width) / ((float)decodedBmp.Height));
                    float fResizeWidth = (float)decodedBmp.Width;
                    float fResizeHeight = (float)decodedBmp.Width / fRatio;

                    Android.Graphics.Rect srcRect = new Android.Graphics.Rect(0, 0, decodedBmp.Width, decodedBmp.Height);
                    Android.Graphics.Rect outputRect = new Android.Graphics.Rect(0, 0, (int)fResizeWidth, (int)fResizeHeight);

                    output = Android.Graphics.Bitmap.CreateBitmap((int)fResizeWidth, (int)fResizeHeight, Android.Graphics.Bitmap.Config.Argb8888);

                    Android.Graphics.Canvas cv = new Android.Graphics.Canvas(output);
                    cv.DrawBitmap(decodedBmp, srcRect, outputRect, paint);

                    // SameAs compares dimensions, config and pixels. The source is recycled only
                    // when it differs from the drawn copy.
                    if (!output.SameAs(decodedBmp))
                    {
                        decodedBmp.Recycle();
                    }
                }
                // Ownership passes to the caller. SizeBurn, Burn and BurnJdf2Pdf's callers recycle
                // the bitmap or draw it onto a page.
                return output;
            }
            catch (Exception ex)
            {
                // Control falls through to return null. Callers use the result inside their own
                // try blocks, so a failure here ends their work at the first dereference.
                App.e("BurnImageDroid.SizeBmp", ex);
            }
            return null;
        }

        /// <summary>
        /// Decodes and saves an image with no overlays. The format follows the output name: a name
        /// ending in ".png" (case-sensitive) is saved as PNG, and any other name as JPEG at quality
        /// 95. FileMode.Create truncates an existing file.
        /// </summary>
        public override void SizeBurn(String szImageFileIn, String szImageFileOut, int nWidth)
        {
            // read file
            try
            {
                //
                // resize image
                //
                Xamarin.Forms.Size oImageSizeIn = new Xamarin.Forms.Size();
                Android.Graphics.Bitmap oImage = SizeBmp(szImageFileIn, nWidth, ref oImageSizeIn);

                using (FileStream oFile = new FileStream(szImageFileOut, FileMode.Create, FileAccess.ReadWrite))
                {
                    if (szImageFileOut.EndsWith(".png"))
                    {
                        oImage.Compress(Android.Graphics.Bitmap.CompressFormat.Png, 100, oFile);
                    }
                    else
                    {
                        oImage.Compress(Android.Graphics.Bitmap.CompressFormat.Jpeg, 95, oFile);
                    }
                }
                // Recycling after the stream is closed frees the pixel memory at once instead of
                // waiting for garbage collection.
                oImage.Recycle();
            }
            catch (Exception ex)
            {
                App.e("BurnImageDroid.SizeBurn", ex);
            }
        }

        /// <summary>
        /// Draws the compass, the note and the annotations for entry nFileIndex onto the scaled
        /// image, then saves it. Each overlay is drawn over the ones before it, so annotations end
        /// up on top.
        /// </summary>
        public override void Burn(int nFileIndex, PlaceMarkData oData, String szImageFileIn, String szImageFileOut, int nWidth)
        {
            // read file
            try
            {
                //
                // resize image
                //
                Xamarin.Forms.Size oImageSizeIn = new Xamarin.Forms.Size();
                Android.Graphics.Bitmap oImage = SizeBmp(szImageFileIn, nWidth, ref oImageSizeIn);
                // This Canvas works because SizeBmp returns a bitmap made by CreateBitmap, which
                // is mutable.
                Android.Graphics.Canvas oCanvas = new Android.Graphics.Canvas(oImage);
                // oImageSize is the drawn bitmap's size, while oImageSizeIn keeps the file's full
                // size from SizeBmp.
                Xamarin.Forms.Size oImageSize = new Xamarin.Forms.Size(oImage.Width, oImage.Height);

                // 
                // burn compass
                //
                String szCompass = oData.getMetaExtraProperty(nFileIndex, "compass");
                // The compass value is text from the metadata. BurnCompass parses it as degrees,
                // and an empty or missing value skips the compass.
                if (szCompass != null && szCompass.Length > 0)
                {
                    BurnCompass(oCanvas, szCompass, oImageSize);
                }

                //
                // note
                // 
                String szNote = oData.getNoteProperty(nFileIndex);
                if (szNote != null && szNote.Length > 0)
                {
                    BurnNote(oCanvas, szNote, oImageSize);
                }

                //
                // annotation
                //
                List<Annotation> aAnns = oData.getAnnotations(nFileIndex);
                if (aAnns != null)
                {
                    // The loop positions and draws the entries from Annotation.Dup, not the list
                    // that getAnnotations returned.
                    List<Annotation> aAnnsDup = Annotation.Dup(aAnns);
                    // Maps file pixels to drawn pixels. A 4000-wide file subsampled to 2000 gives
                    // 0.5. The double division is cast to float and then stored back as a double.
                    double dRatio = (float)(oImageSize.Width / oImageSizeIn.Width);
                    RectF rImage = new RectF();
                    for (int i = 0; i < aAnnsDup.Count; i++)
                    {
                        Annotation oAnn = aAnnsDup[i];

                        // BurnAnnotation draws from m_oRectDraw. This call sets that rectangle for
                        // each entry from the ratio and the file's full width and height before
                        // drawing.
                        oAnn.SetRectDrawFromNativeRect(rImage, dRatio, 0, (int)oImageSizeIn.Width, (int)oImageSizeIn.Height);

                        BurnAnnotation(oCanvas, oAnn, oImageSize, null);
                    }
                }

                // write the image
                using (FileStream oFile = new FileStream(szImageFileOut, FileMode.Create, FileAccess.ReadWrite))
                {
                    if (szImageFileOut.EndsWith(".png"))
                    {
                        oImage.Compress(Android.Graphics.Bitmap.CompressFormat.Png, 100, oFile);
                    }
                    else
                    {
                        oImage.Compress(Android.Graphics.Bitmap.CompressFormat.Jpeg, 95, oFile);
                    }
                }
                oImage.Recycle();
            }
            catch (Exception ex)
            {
                App.e("BurnImageDroid.Burn", ex);
            }
        }

        /// <summary>
        /// Renders every page of szPdfFile to its own image file, nWidthX pixels wide with the
        /// height taken from the page's aspect ratio. Output names are appended to aOutFiles in
        /// page order.
        /// </summary>
        public override void BurnPdf(String szProg, String szPdfFile, String szImageBaseFileOut, int nWidthX, List<String> aOutFiles, BurnImage_OnProgress oCallback)
        {
            try
            {
                // App.e is used here as a trace log for the path and a start marker, not only for
                // errors.
                App.e("BurnImageDroid.BurnPdf", szPdfFile);
                var file = new Java.IO.File(szPdfFile);
                // PdfRenderer reads the file through a read-only ParcelFileDescriptor.
                var oRender = new Android.Graphics.Pdf.PdfRenderer(Android.OS.ParcelFileDescriptor.Open(file, Android.OS.ParcelFileMode.ReadOnly));
                App.e("BurnImageDroid.BurnPdf", "Start");
                int nCount = oRender.PageCount;
                for (int i = 0; i < nCount; i++)
                {
                    if (oCallback != null)
                    {
                        // For szProg "Export", the first call reports "Export (page 1)". The
                        // progress text is 1-based, while the file suffix below is 0-based.
                        oCallback(szProg + " (page " + (i + 1) + ")");
                    }

                    // Page index i becomes a "-0", "-1", … suffix applied to the base output name.
                    String szNewOutFile = FileUtils.UpdateFileName(szImageBaseFileOut, "-" + i);
                    // The name is added before rendering, so aOutFiles lists a page even if
                    // rendering it fails.
                    aOutFiles.Add(szNewOutFile);

                    // PdfRenderer allows only one open page at a time. RendererPdfPage closes each
                    // page before the next OpenPage.
                    Android.Graphics.Pdf.PdfRenderer.Page oPage = oRender.OpenPage(i);

                    float w1 = oPage.Width;
                    float h1 = oPage.Height;
                    float fRatio = w1 / h1;
                    float w2 = nWidthX;
                    // A 612 x 792 page at nWidthX 1000 gives a ratio of 0.7727 and a height of
                    // 1294.1, which the int cast below truncates to 1294.
                    float h2 = nWidthX / fRatio;

                    RendererPdfPage(oPage, (int)w2, (int)h2, szNewOutFile);
                }
            }
            catch (Exception ex)
            {
                App.e("BurnImageDroid.BurnPdf", ex);
            }
        }

        /// <summary>
        /// Renders one PDF page into a bitmap of the given size, writes it to szOutFile and closes
        /// the page.
        /// </summary>
        protected bool RendererPdfPage(Android.Graphics.Pdf.PdfRenderer.Page oRenderPage, int nWidth, int nHeight, String szOutFile)
        {
            try
            {
                try
                {
                    var oBitmap = Android.Graphics.Bitmap.CreateBitmap(nWidth, nHeight, Android.Graphics.Bitmap.Config.Argb8888);
                    // Areas the page leaves unpainted would otherwise stay transparent, which JPEG
                    // cannot store. Filling with white first keeps them white.
                    oBitmap.EraseColor(Android.Graphics.Color.White);

                    // With a null clip and a null transform, the page is scaled to fill the whole
                    // bitmap, so the caller's width and height set the aspect ratio.
                    oRenderPage.Render(oBitmap, null, null, Android.Graphics.Pdf.PdfRenderMode.ForDisplay);

                    // write the image
                    using (FileStream oFile = new FileStream(szOutFile, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        // This check uses "png" without a dot, unlike SizeBurn and Burn.
                        if (szOutFile.EndsWith("png"))
                        {
                            oBitmap.Compress(Android.Graphics.Bitmap.CompressFormat.Png, 100, oFile);
                        }
                        else
                        {
                            oBitmap.Compress(Android.Graphics.Bitmap.CompressFormat.Jpeg, 95, oFile);
                        }
                    }
                    oBitmap.Recycle();
                }
                catch (Exception ex)
                {
                    // The inner catch only logs, so Close below still runs after a render or write
                    // failure.
                    App.e("AsposeLib.RendererPage", ex);
                }
                oRenderPage.Close();
                // Returns true whenever Close succeeds, even after a logged render failure. False
                // comes only from the outer catch.
                return true;
            }
            catch (Exception ex)
            {
                App.e("AsposeLib.RendererPage", ex);
            }
            return false;
        }

        /// <summary>
        /// Builds szPdfFile from a JDF form (szJdfFile) and its HTML rendering (szHtmlFile). Each
        /// page is a background image with text, checkbox and radio values drawn over it, followed
        /// by the page's annotations. The two temporary folders are deleted after the PDF is
        /// written.
        /// </summary>
        public override void BurnJdf2Pdf(String szProg, String szDir, String szPdfFile, String szJdfFile, String szHtmlFile, BurnImage_OnProgress oCallback)
        {
            try
            {
                // Each load gets its own uniquely named folder under szDir, marked with "a.dir"
                // and "b.dir".
                String szJdfDir = Path.Combine(szDir, UidUtils.localUid() + "a.dir");
                String szHtmlDir = Path.Combine(szDir, UidUtils.localUid() + "b.dir");

                Directory.CreateDirectory(szJdfDir);
                Directory.CreateDirectory(szHtmlDir);

                JdfForm oJdfForm = new JdfForm(szJdfFile);
                // If either load fails, the method returns before any PDF is written.
                if (!oJdfForm.Load(szJdfDir))
                {
                    return;
                }
                JdfHtmlForm oJdfHtml = new JdfHtmlForm(szHtmlFile);
                if(!oJdfHtml.Load(szHtmlDir))
                {
                    return;
                }

                // PrintedPdfDocument needs an Android Context.
                Android.Content.Context context = MainActivity.get().BaseContext;

                Android.Graphics.Paint paint = new Android.Graphics.Paint();
                paint.AntiAlias = true;

                ListHash<JdfFormField> aFormFields = oJdfForm.getFields();
                List<RectF> aPageLocs = oJdfForm.getPageLocs();

                // Holds one placeholder 0,0,100,100 rectangle per page. Each page's entry is
                // replaced with its real image size just before that page's annotations are
                // requested.
                List<RectF> aPageLocsForAnnotation = new List<RectF>();
                for (int i = 0; i < aPageLocs.Count; i++)
                {
                    aPageLocsForAnnotation.Add(new RectF(0, 0, 100, 100));
                }

                // create pdf
                Android.Print.Pdf.PrintedPdfDocument oPrintedPdf = null;

                for (int i = 0; i < aPageLocs.Count; i++)
                {
                    int nPage = i + 1;
                    // Page backgrounds are read from page1.png, page2.png, … in the HTML folder,
                    // matching the 1-based nPage.
                    String szPageImage = Path.Combine(szHtmlDir, "page" + nPage + ".png");

                    Xamarin.Forms.Size oImageSizeIn = new Xamarin.Forms.Size();
                    // The -1 width keeps the image at its full size. oImageSizeIn gives the pixel
                    // size used for the page and for the field coordinates.
                    Android.Graphics.Bitmap oImage = SizeBmp(szPageImage, -1, ref oImageSizeIn);

                    // The document is created once, on page 1, and its media size comes from the
                    // first page image.
                    if (nPage == 1)
                    {
                        Android.Print.PrintAttributes attr = new Android.Print.PrintAttributes.Builder()
                            .SetColorMode(Android.Print.PrintColorMode.Color)
                            .SetMediaSize(new Android.Print.PrintAttributes.MediaSize("PointMan", "eForm", (int)oImageSizeIn.Width, (int)oImageSizeIn.Height))
                            .SetMinMargins(Android.Print.PrintAttributes.Margins.NoMargins)
                            .Build();
                        oPrintedPdf = new Android.Print.Pdf.PrintedPdfDocument(context, attr);
                    }

                    // start a page
                    Android.Graphics.Pdf.PdfDocument.PageInfo pageInfo = new Android.Graphics.Pdf.PdfDocument.PageInfo.Builder((int)oImageSizeIn.Width, (int)oImageSizeIn.Height, nPage).Create();
                    // Each page gets its own PageInfo sized from its own image, so pages may
                    // differ in size.
                    Android.Graphics.Pdf.PdfDocument.Page oPage = oPrintedPdf.StartPage(pageInfo);
                    Android.Graphics.Canvas canvas = oPage.Canvas;

                    // paint background image of the page
                    canvas.DrawBitmap(oImage, 0, 0, paint);

                    // paint content of form fields
                    for (int j = 0; j < oJdfHtml.m_oFields.size(); j++)
                    {
                        JdfHtmlFormField oField = oJdfHtml.m_oFields.get(j);
                        // Only fields on this page (1-based m_nPage) with m_nDisplay equal to 0
                        // are drawn.
                        if (oField.m_nPage != nPage || oField.m_nDisplay != 0)
                        {
                            continue;
                        }

                        // In C#, == on strings compares their contents.
                        if (oField.m_szType == "text")
                        {
                            // The value comes from the JDF form's fields, looked up by the ID the
                            // HTML field carries.
                            JdfFormField oFormField = aFormFields.get(oField.m_szID);
                            if (oFormField.m_szValue == null || oFormField.m_szValue == "")
                            {
                                continue;
                            }

                            // The HTML field rectangle is converted to page-local pixels using
                            // this page image's height.
                            RectF rField = oField.getHtmlPageRect((float)oImageSizeIn.Height);

                            //
                            // draw text
                            //
                            JdfHtmlTag oTag = oJdfHtml.m_oTags.get(oField.m_szID);
                            // A textarea tag makes BurnText wrap the value over several lines.
                            bool bMultiLine = oTag != null && oTag.m_szTag == "textarea";

                            // A scale of 1 gives BurnText a 14-pixel text size.
                            float dScaleX = 1;
                            BurnText(canvas, oFormField.m_szValue, bMultiLine, new Android.Graphics.Rect((int)rField.Left, (int)rField.Top, (int)rField.Right, (int)rField.Bottom), dScaleX);
                        }
                        else if (oField.m_szType == "checkbox")
                        {
                            JdfFormField oFormField = aFormFields.get(oField.m_szID);
                            // Only the exact, case-sensitive value "Yes" counts as checked.
                            if (oFormField.m_szValue == null || oFormField.m_szValue != "Yes")
                            {
                                continue;
                            }

                            JdfHtmlTag oCheckboxTag = oJdfHtml.m_oTags.get(oField.m_szID);
                            // A continue here skips just this field, so later fields on this page
                            // are still drawn.
                            if (oCheckboxTag == null) continue;
                            // For class "cb1", this looks up ".cb1:checked + label" and then
                            // retries ".cb1:checked+label", so either CSS spacing matches.
                            String szStyleName = "." + oCheckboxTag.m_szClass + ":checked + label";
                            JdfHtmlStyle oStyle = oJdfHtml.m_oStyles.get(szStyleName);
                            if (oStyle == null)
                            {
                                szStyleName = "." + oCheckboxTag.m_szClass + ":checked+label";
                                oStyle = oJdfHtml.m_oStyles.get(szStyleName);
                            }
                            // The style must supply both a position and image bytes. Without them,
                            // only this checkbox is skipped.
                            if (oStyle == null || oStyle.m_oRect == null || oStyle.m_aBackground == null) continue;

                            JdfHtmlStyle oPageStyle = oJdfHtml.m_oStyles.get(".stl_page" + nPage);
                            if (oPageStyle == null || oPageStyle.m_oRect == null) continue;

                            // The checked image is decoded from the style's background bytes each
                            // time a checkbox is drawn.
                            Android.Graphics.Bitmap oCheckboxImage = Android.Graphics.BitmapFactory.DecodeByteArray(oStyle.m_aBackground, 0, oStyle.m_aBackground.Length);
                            RectF imageToDraw = oStyle.m_oRect;
                            RectF pageInHtml = oPageStyle.m_oRect;

                            Android.Graphics.Rect srcRect = new Android.Graphics.Rect(0, 0, oCheckboxImage.Width, oCheckboxImage.Height);
                            // HTML coordinates run across the whole document, so the page's top is
                            // subtracted. A box at top 1250 on a page starting at 1100 is drawn at
                            // y 150, and x is unchanged.
                            Android.Graphics.Rect dstRect = new Android.Graphics.Rect((int)imageToDraw.Left, (int)(imageToDraw.Top - pageInHtml.Top), (int)imageToDraw.Right, (int)(imageToDraw.Bottom - pageInHtml.Top));

                            // draw a checkbox
                            canvas.DrawBitmap(oCheckboxImage, srcRect, dstRect, paint);
                        }
                        else if (oField.m_szType == "radiobutton")
                        {
                            JdfFormField oFormField = aFormFields.get(oField.m_szID);
                            if (oFormField.m_szValue == null || oFormField.m_szValue == "")
                            {
                                continue;
                            }

                            // draw the radio buttons
                            for (int k = 1; k <= oJdfHtml.m_oTags.size(); k++)
                            {
                                String szRadioButtonID = oField.m_szID + "_rb" + k;
                                JdfHtmlTag oRadioButtonTag = oJdfHtml.m_oTags.get(szRadioButtonID);
                                if (oRadioButtonTag == null) break;
                                // Only a button whose value equals the stored value is drawn, and
                                // scanning continues, so every match is drawn.
                                if (oRadioButtonTag.m_szValue != oFormField.m_szValue) continue;

                                // draw a radiobutton
                                String szStyleName = "." + oRadioButtonTag.m_szClass + ":checked + label";
                                JdfHtmlStyle oStyle = oJdfHtml.m_oStyles.get(szStyleName);
                                if (oStyle == null)
                                {
                                    szStyleName = "." + oRadioButtonTag.m_szClass + ":checked+label";
                                    oStyle = oJdfHtml.m_oStyles.get(szStyleName);
                                }
                                // Unlike the checkbox case, a missing style here ends the scan of
                                // the remaining buttons for this field.
                                if (oStyle == null || oStyle.m_oRect == null || oStyle.m_aBackground == null) break;

                                JdfHtmlStyle oPageStyle = oJdfHtml.m_oStyles.get(".stl_page" + nPage);
                                if (oPageStyle == null || oPageStyle.m_oRect == null) break;

                                Android.Graphics.Bitmap oRadioButtonImage = Android.Graphics.BitmapFactory.DecodeByteArray(oStyle.m_aBackground, 0, oStyle.m_aBackground.Length);
                                RectF imageToDraw = oStyle.m_oRect;
                                RectF pageInHtml = oPageStyle.m_oRect;

                                Android.Graphics.Rect srcRect = new Android.Graphics.Rect(0, 0, oRadioButtonImage.Width, oRadioButtonImage.Height);
                                Android.Graphics.Rect dstRect = new Android.Graphics.Rect((int)imageToDraw.Left, (int)(imageToDraw.Top - pageInHtml.Top), (int)imageToDraw.Right, (int)(imageToDraw.Bottom - pageInHtml.Top));
                                canvas.DrawBitmap(oRadioButtonImage, srcRect, dstRect, paint);
                            }
                        }
                    }

                    // paint the annotations of this page
                    aPageLocsForAnnotation[i] = new RectF(0, 0, (float)oImageSizeIn.Width, (float)oImageSizeIn.Height);
                    // The current page's placeholder is set to its image size before querying, so
                    // getAnnotations sees this page's real dimensions.
                    List<Annotation> aAnns = oJdfForm.getAnnotations(aPageLocsForAnnotation, i);
                    for (int j = 0; j < aAnns.Count; j++)
                    {
                        Annotation oAnn = aAnns[j];

                        // Keeps only entries whose 0-based m_nPageIndex equals this page index.
                        if (i != oAnn.m_nPageIndex)
                        {
                            continue;
                        }
                        // Positions the annotation with ratio 1, since the canvas already matches
                        // the page image's pixel size.
                        oAnn.SetRectDrawFromNativeRect(new RectF(0, 0, 0, 0), 1, 0, 0);

                        // szJdfDir lets image annotations (types 9 and 12) find "<ID>.jpg" in the
                        // JDF folder.
                        BurnAnnotation(canvas, oAnn, oImageSizeIn, szJdfDir);
                    }

                    // finish this page
                    oPrintedPdf.FinishPage(oPage);
                }

                // write the PDF
                using (FileStream oPdfFile = new FileStream(szPdfFile, FileMode.Create, FileAccess.ReadWrite))
                {
                    // The document is written once, after every page has been started and finished
                    // in sequence. FileMode.Create replaces any existing file.
                    oPrintedPdf.WriteTo(oPdfFile);
                }

                // delete temporary folder
                Directory.Delete(szHtmlDir, true);
                // Both temporary folders are deleted recursively. This step is reached only when
                // every step above succeeded.
                Directory.Delete(szJdfDir, true);
            }
            catch (Exception ex)
            {
                App.e("BurnImageDroid.BurnPdf", ex);
            }
        }

        /// <summary>
        /// Draws szText inside rField, either centred vertically on one line or wrapped from the
        /// top. The text is clipped to the field's box.
        /// </summary>
        protected void BurnText(Android.Graphics.Canvas oCanvas, String szText, bool bMultiLine, Android.Graphics.Rect rField, float dScaleX)
        {
            try
            {
                if (szText == null || szText.Length == 0)
                {
                    return;
                }

                // this should be sync with the margin of html
                float dMargin = 5;
                // The 5-pixel top inset applies only to wrapped text. Single-line text is centred
                // instead.
                float dTopMargin = 0;

                // here we start
                float dLeft = rField.Left;
                float dTop = rField.Top;
                float dWidth = rField.Right - rField.Left;
                float dHeight = rField.Bottom - rField.Top;

                var paint = new Android.Text.TextPaint();

                paint = new Android.Text.TextPaint();
                paint.Flags = Android.Graphics.PaintFlags.AntiAlias;
                paint.Color = Android.Graphics.Color.Black;
                // The size is divided by dScaleX, so 1 gives 14 px and 2 gives 7 px.
                paint.TextSize = (14f / (float)dScaleX);
                if (bMultiLine)
                {
                    dTopMargin = 5;

                    // Wraps to the field width minus the left margin, so a 200-wide field wraps at
                    // 195.
                    var layout = new Android.Text.StaticLayout(szText, paint, (int)Math.Round(dWidth - dMargin), Android.Text.Layout.Alignment.AlignNormal, 1.0f, 1.0f, true);

                    // Save and Restore keep the translate and clip from affecting later fields
                    // drawn on the same canvas.
                    oCanvas.Save();
                    oCanvas.Translate((float)dLeft + dMargin, (float)dTop + dTopMargin);
                    oCanvas.ClipRect(0, 0, (float)dWidth - dMargin, (float)dHeight - dTopMargin);
                    layout.Draw(oCanvas);
                    oCanvas.Restore();
                }
                else
                {
                    // Ascent is negative, so this centres the baseline. For height 20, ascent -13
                    // and descent 3: 10 - (-10 / 2) = 15.
                    float dTextYInRect = dHeight / 2f - (paint.Descent() + paint.Ascent()) / 2f;

                    oCanvas.Save();
                    oCanvas.Translate((float)dLeft + dMargin, (float)dTop);
                    oCanvas.ClipRect(0, 0, (float)dWidth - dMargin, (float)dHeight);
                    oCanvas.DrawText(szText, 0, dTextYInRect, paint);
                    oCanvas.Restore();
                }
            }
            catch (Exception ex)
            {
                App.e("BurnImageDroid.Burn", ex);
            }
        }


        /// <summary>
        /// Draws a compass bitmap pointing at szCompass degrees, centred horizontally along the
        /// image's bottom edge. The drawing runs on the main thread while this thread waits.
        /// </summary>
        protected void BurnCompass(Android.Graphics.Canvas oCanvas, String szCompass, Xamarin.Forms.Size rImage)
        {
            try
            {
                // WaitOne below blocks until the queued work calls Set, so this method must be
                // called from a thread other than the main thread.
                ManualResetEvent oMRE = new ManualResetEvent(false);
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        CompassView viewComp = new CompassView(MainActivity.get().BaseContext);
                        viewComp.setDefaultSizeByPhoto((int)rImage.Width, (int)rImage.Height);

                        // For a 2000 x 1500 image and a 300 x 300 compass, the compass is drawn at
                        // (850, 1200).
                        int nLeft = (int)((rImage.Width - viewComp.getCompassWidth()) / 2);
                        int nTop = (int)(rImage.Height - viewComp.getCompassHeight());

                        // float.Parse follows the current culture. Text that does not parse throws
                        // into the inner catch, and Set still runs.
                        float dDegree = float.Parse(szCompass);
                        viewComp.setDirection(dDegree);

                        Android.Graphics.Bitmap bmpCompass = viewComp.getCompassBmp();

                        var paint = new Android.Graphics.Paint();
                        paint.AntiAlias = true;
                        // An alpha of 200 out of 255 lets the photo show faintly through the
                        // compass.
                        paint.Alpha = 200;
                        oCanvas.DrawBitmap(bmpCompass, nLeft, nTop, paint);
                    }
                    catch (Exception ex)
                    {
                        App.e("BurnImageDroid.Burn", ex);
                    }
                    // Set runs after the try/catch, so the waiting thread is released whether
                    // drawing succeeded or failed.
                    oMRE.Set();
                });
                oMRE.WaitOne();
            }
            catch (Exception ex)
            {
                App.e("BurnImageDroid.BurnCompass", ex);
            }
        }

        /// <summary>
        /// Draws one annotation from its m_nType, m_oRectDraw, colour, alpha and line width. szDir
        /// is used only by the image types to locate "&lt;ID&gt;.jpg".
        /// </summary>
        protected void BurnAnnotation(Android.Graphics.Canvas oCanvas, Annotation oAnn, Xamarin.Forms.Size rImage, String szDir)
        {
            try
            {
                int nLineWidth = oAnn.m_nLineWidth;

                // Ring types use a 6-pixel ring, and their inner glyph box is inset by 5 pixels.
                int nWidthCircleMask = 6;
                int nStrokeWidthCircle = 5;

                // path
                var path = new Android.Graphics.Path();

                // paint
                var paint = new Android.Graphics.Paint();
                // Alpha is set after Color, so m_nAlpha replaces the colour's own alpha.
                paint.Color = new Android.Graphics.Color((int)oAnn.m_nColor);
                paint.StrokeWidth = (float)nLineWidth;
                paint.SetStyle(Android.Graphics.Paint.Style.Stroke);
                paint.Alpha = oAnn.m_nAlpha;
                paint.StrokeCap = Android.Graphics.Paint.Cap.Round;
                paint.StrokeJoin = Android.Graphics.Paint.Join.Round;
                paint.AntiAlias = true;

                // rect
                Android.Graphics.RectF r = new Android.Graphics.RectF(oAnn.m_oRectDraw.Left, oAnn.m_oRectDraw.Top, oAnn.m_oRectDraw.Right,
                        oAnn.m_oRectDraw.Bottom);
                // These copies are overwritten with the inner box by the ring cases below.
                float l = oAnn.m_oRectDraw.Left;
                float t = oAnn.m_oRectDraw.Top;
                float rr = oAnn.m_oRectDraw.Right;
                float b = oAnn.m_oRectDraw.Bottom;

                int nAnnType = oAnn.m_nType;
                // Types with no case, such as 1, draw nothing.
                switch (nAnnType)
                {
                    case 0: // circle
                        oCanvas.DrawOval(r, paint);
                        break;
                    case 2: // rectangle
                        oCanvas.DrawRect(r, paint);
                        break;
                    // The line runs from the stored left/top to right/bottom as given, so the
                    // rectangle can encode any direction.
                    case 3: // line
                        {
                            path.Reset();

                            // begin
                            path.MoveTo(oAnn.m_oRectDraw.Left, oAnn.m_oRectDraw.Top);
                            // draw
                            path.LineTo(oAnn.m_oRectDraw.Right, oAnn.m_oRectDraw.Bottom);

                            oCanvas.DrawPath(path, paint);
                            break;
                        }
                    // For rect 0,0,100,100, the tick runs (0,50) → (30,100) → (100,0).
                    case 4: // tick
                        {
                            path.Reset();

                            // begin
                            path.MoveTo(oAnn.m_oRectDraw.Left, oAnn.m_oRectDraw.Top + (oAnn.m_oRectDraw.Bottom - oAnn.m_oRectDraw.Top) * 0.5f);
                            // draw
                            path.LineTo(oAnn.m_oRectDraw.Left + (oAnn.m_oRectDraw.Right - oAnn.m_oRectDraw.Left) * 0.3f, oAnn.m_oRectDraw.Bottom);
                            path.LineTo(oAnn.m_oRectDraw.Right, oAnn.m_oRectDraw.Top);

                            oCanvas.DrawPath(path, paint);
                            break;
                        }
                    // All four share the ring. The glyph inside is chosen by comparing m_nType
                    // with the TYPE_CIRC_ constants.
                    case 5:
                    case 6:
                    case 7:
                    case 8:
                        {
                            // Draw the external circle

                            paint.StrokeWidth = nWidthCircleMask;
                            oCanvas.DrawOval(r, paint);

                            // Draw the internal letter in circle
                            paint.StrokeWidth = nLineWidth;

                            float[] bbox = new float[]{ l, t, rr, b };
                            float[] inner = new float[4];
                            // Fills inner with the box between the ring's 45° diagonal points,
                            // shrunk by the margin.
                            BuildCircleInnerBBox(bbox, inner, nStrokeWidthCircle);

                            l = inner[0];
                            t = inner[1];
                            rr = inner[2];
                            b = inner[3];

                            if (oAnn.m_nType == Annotation.TYPE_CIRC_VALVE)
                            {
                                // dCX is half the inner width, so l + dCX is the centre. This
                                // draws a V from 10% inside each top corner down to the bottom
                                // centre.
                                float dCX = (rr - l) / 2.0f;
                                float dOffset = (rr - l) * 0.1f;
                                path.Reset();
                                path.MoveTo(l + dOffset, t);
                                path.LineTo(l + dCX, b);
                                path.MoveTo(l + dCX, b);
                                path.LineTo(rr - dOffset, t);
                                oCanvas.DrawPath(path, paint);
                            }
                            else if (oAnn.m_nType == Annotation.TYPE_CIRC_TEE)
                            {
                                // Draws a T: a top bar inset 15% on each side and a stem down the
                                // centre.
                                float dCX = (rr - l) / 2.0f;
                                float dOffset = (rr - l) * 0.15f;

                                path.Reset();
                                path.MoveTo(l + dOffset, t);
                                path.LineTo(rr - dOffset, t);
                                path.MoveTo(l + dCX, t);
                                path.LineTo(l + dCX, b);
                                oCanvas.DrawPath(path, paint);
                            }
                            else if (oAnn.m_nType == Annotation.TYPE_CIRC_ELBOW)
                            {
                                // Draws an L: a vertical stroke 30% across, then a base running to
                                // 15% short of the right edge.
                                float dCX = (rr - l) * 0.3f;
                                float dOffset = (rr - l) * 0.15f;

                                path.Reset();
                                path.MoveTo(l + dCX, t);
                                path.LineTo(l + dCX, b);
                                path.MoveTo(l + dCX, b);
                                path.LineTo(rr - dOffset, b);
                                oCanvas.DrawPath(path, paint);
                            }
                            else if (oAnn.m_nType == Annotation.TYPE_CIRC_METER)
                            {
                                // Draws an M with its outer strokes 5% inside each side and its
                                // dip at the bottom centre.
                                float dCX = (rr - l) / 2f;
                                float dOffset = (rr - l) * 0.05f;

                                path.Reset();
                                path.MoveTo(l + dOffset, b);
                                path.LineTo(l + dOffset, t);
                                path.MoveTo(l + dOffset, t);
                                path.LineTo(l + dCX, b);
                                path.MoveTo(l + dCX, b);
                                path.LineTo(rr - dOffset, t);
                                path.MoveTo(rr - dOffset, t);
                                path.LineTo(rr - dOffset, b);

                                oCanvas.DrawPath(path, paint);
                            }

                            break;
                        }
                    case 10:
                    case 11:
                        {
                            path.Reset();
                            // Each array holds x,y pairs. After every LineTo, a MoveTo to the same
                            // point makes each segment its own subpath, so round caps apply at
                            // every point.
                            foreach (float[] lst in oAnn.m_ppLines)
                            {
                                for (int i = 0; i < lst.Length; i += 2)
                                {
                                    if (i == 0)
                                        path.MoveTo(lst[i], lst[i + 1]);
                                    else
                                    {
                                        path.LineTo(lst[i], lst[i + 1]);
                                        path.MoveTo(lst[i], lst[i + 1]);
                                    }
                                }
                            }
                            oCanvas.DrawPath(path, paint);

                            break;
                        }
                    case 9:
                    case 12:
                        {
                            Xamarin.Forms.Size oImageSizeIn = new Xamarin.Forms.Size();

                            // The image annotation is loaded from "<ID>.jpg" in szDir at full
                            // size.
                            String szImage = Path.Combine(szDir, oAnn.m_szID + ".jpg");

                            Android.Graphics.Bitmap oImage = SizeBmp(szImage, -1, ref oImageSizeIn);

                            var p = new Android.Graphics.Paint();
                            p.AntiAlias = true;

                            Android.Graphics.Rect srcRect = new Android.Graphics.Rect(0, 0, oImage.Width, oImage.Height);
                            // The image is stretched to fill m_oRectDraw, ignoring its own aspect
                            // ratio.
                            Android.Graphics.Rect dstRect = new Android.Graphics.Rect((int)oAnn.m_oRectDraw.Left, (int)oAnn.m_oRectDraw.Top, (int)oAnn.m_oRectDraw.Right, (int)oAnn.m_oRectDraw.Bottom);
                            oCanvas.DrawBitmap(oImage, srcRect, dstRect, p);

                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                App.e("BurnImageDroid.BurnAnnotation", ex);
            }
        }

        /// <summary>
        /// Draws a ring and a single centred letter inside it. It changes the caller's paint:
        /// stroke width, alignment, text size and style.
        /// </summary>
        protected void onDrawCircLeter(Android.Graphics.Canvas oCanvas, Annotation oAnn, String szLetter, Android.Graphics.Paint oAnnPaint, int nStrokeWidthCircle, Android.Graphics.RectF r)
        {
            try
            {
                oAnnPaint.StrokeWidth = nStrokeWidthCircle;

                oCanvas.DrawOval(r, oAnnPaint);

                float dRectWidth = oAnn.m_oRectDraw.Right - oAnn.m_oRectDraw.Left;
                // The text size is the rectangle width minus both stroke widths. Width 40 with
                // stroke 5 gives 30.
                float dTextSize = Math.Abs(dRectWidth - nStrokeWidthCircle * 2);
                oAnnPaint.TextAlign = Android.Graphics.Paint.Align.Center;
                oAnnPaint.TextSize = dTextSize;
                oAnnPaint.SetStyle(Android.Graphics.Paint.Style.FillAndStroke);

                var mTextBounds = new Android.Graphics.Rect();
                oAnnPaint.GetTextBounds(szLetter, 0, 1, mTextBounds);

                float w = (oAnn.m_oRectDraw.Right - oAnn.m_oRectDraw.Left) / 2f + oAnn.m_oRectDraw.Left;

                // Centres the glyph vertically from its measured height. Width 40 with a 22-pixel
                // glyph puts the baseline 9 pixels above the bottom.
                float h = oAnn.m_oRectDraw.Bottom - (dRectWidth - (mTextBounds.Bottom - mTextBounds.Top)) / 2f;

                oCanvas.DrawText(szLetter, w, h, oAnnPaint);
            }
            catch (Exception ex)
            {
                App.e("ImageCanvas.onDrawCircLeter", ex);
            }
        }

        /// <summary>
        /// Draws szNote in a speech-bubble background at the canvas's top-right corner. The box
        /// width is chosen so the box is roughly square, and the text size scales with the canvas.
        /// </summary>
        protected void BurnNote(Android.Graphics.Canvas oCanvas, String szNote, Xamarin.Forms.Size rImage)
        {
            try
            {
                ManualResetEvent oMRE = new ManualResetEvent(false);
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        Android.Content.Context context = MainActivity.get().BaseContext;

                        var paint = new Android.Text.TextPaint();
                        paint.Flags = Android.Graphics.PaintFlags.AntiAlias;
                        paint.Color = Android.Graphics.Color.Black;


                        // The scale factor is the larger side divided by 950, never below 1. A
                        // 1900-wide canvas gives 2.
                        double nRadio = Math.Max(oCanvas.Height, oCanvas.Width) / 950d;
                        if (nRadio < 1)
                            nRadio = 1;
                        paint.TextSize = (int)(context.Resources.GetDimensionPixelSize(Resource.Dimension.note_text_size) * nRadio);

                        String szTest = szNote;

                        // Only the first two characters "Py" are measured. Their bounds give a
                        // minimum width and a height that covers both ascent and descent.
                        String szNote2 = "Pyyyy Pyyyy Pyyyy";
                        var bounds1 = new Android.Graphics.Rect();
                        var bounds2 = new Android.Graphics.Rect();
                        paint.GetTextBounds(szNote2, 0, 2, bounds1);
                        paint.GetTextBounds(szTest, 0, Math.Min(2, szTest.Length), bounds2);

                        int nMaxWidth = oCanvas.Width / 3;
                        int nMiniWidth = bounds1.Width();
                        // The box is at least four sample lines tall.
                        int nMinHeight = bounds1.Height() * 4;   // minimize height to make sure preview image ok

                        int nWidth = nMiniWidth;
                        // This first layout, at the minimum width, is used only to measure the
                        // wrapped height.
                        Android.Text.StaticLayout s1 = new Android.Text.StaticLayout(szTest, paint, nWidth, Android.Text.Layout.Alignment.AlignNormal, 1.0f, 1.0f, true);

                        // layout size
                        int w1 = nWidth;
                        int h1 = Math.Max(s1.Height, nMinHeight);

                        // "adjusted" layout size
                        int nLayoutAdjustWidth = Math.Max(Math.Min(nMaxWidth, (int)Math.Sqrt((w1 * h1))), nMiniWidth);

                        // real layout
                        Android.Text.StaticLayout s2 = new Android.Text.StaticLayout(szTest, paint, nLayoutAdjustWidth, Android.Text.Layout.Alignment.AlignNormal, 1.0f, 1.0f, true);

                        int nLayoutAdjustHeight = Math.Max(s2.Height, nMinHeight);

                        // move to right-top inner corner
                        int nCommentPaddingW = 15;
                        int nCommentPaddingH = 40;
                        int nCommentPadding = 20;

                        var bgCommentNode = context.Resources.GetDrawable(Resource.Drawable.comment_bg, context.Theme);
                        // The bubble spans from its padded width left of the right edge to that
                        // edge, and from y 0 to the text height plus 60.
                        bgCommentNode.SetBounds(oCanvas.Width - (nLayoutAdjustWidth + nCommentPaddingW*2), 0, oCanvas.Width, nLayoutAdjustHeight + nCommentPaddingH + nCommentPadding);
                        bgCommentNode.Draw(oCanvas);
                        oCanvas.Save();
                        // The text starts 15 pixels inside the bubble's left edge and 40 pixels
                        // down.
                        oCanvas.Translate(oCanvas.Width - (nLayoutAdjustWidth + nCommentPaddingW), nCommentPaddingH);
                        s2.Draw(oCanvas);
                        oCanvas.Restore();
                    }
                    catch (Exception ex)
                    {
                        App.e("BurnImageDroid.Burn", ex);
                    }
                    oMRE.Set();
                });
                oMRE.WaitOne();
            }
            catch (Exception ex)
            {
                App.e("BurnImageDroid.Burn", ex);
            }
        }

        /// <summary>
        /// Computes an axis-aligned box inside the ellipse bounded by bbox, shrunk by dMargin on
        /// every side, and writes it to inner as l, t, r, b. If either array is null, inner is left
        /// unchanged.
        /// </summary>
        protected void BuildCircleInnerBBox(float[] bbox, float[] inner, float dMargin)
        {
            if (bbox == null || inner == null)
            {
                return;
            }

            float l = bbox[0];
            float t = bbox[1];
            float r = bbox[2];
            float b = bbox[3];

            // Semi-axes and centre of the ellipse that fits bbox.
            double dA = (r - l) / 2;
            double dB = (b - t) / 2;

            double cx = r - dA;
            double cy = b - dB;

            double t1 = Math.PI * 0.25f;
            double t2 = Math.PI * 1.25f;
            double theta, r1, x, y;
            // Uses the polar radius of an ellipse, ab / sqrt((b cos θ)² + (a sin θ)²). For bbox
            // 0,0,100,100 at π/4, the radius is 50 and the point is (85.36, 85.36).
            theta = t1; r1 = dA * dB / Math.Sqrt(Math.Pow(dB * Math.Cos(theta), 2) + Math.Pow(dA * Math.Sin(theta), 2)); x = cx + r1 * Math.Cos(theta); y = (cy + r1 * Math.Sin(theta));

            // With y growing downward, π/4 gives the lower-right corner. In the 0,0,100,100
            // example, right and bottom become 80.36, and the 5π/4 point gives left and top of
            // 19.64.
            inner[2] = (float)(x - dMargin);
            inner[3] = (float)(y - dMargin);

            theta = t2; r1 = dA * dB / Math.Sqrt(Math.Pow(dB * Math.Cos(theta), 2) + Math.Pow(dA * Math.Sin(theta), 2)); x = cx + r1 * Math.Cos(theta); y = (cy + r1 * Math.Sin(theta));

            inner[0] = (float)(x + dMargin);
            inner[1] = (float)(y + dMargin);

        }

    }
}
