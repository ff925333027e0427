/*
 * Turns messages posted from page script into typed events. GetData accepts only a string-keyed
 * dictionary with a "type" entry. It maps each known type to a JavascriptBoundEventArgs that
 * carries a BoundDataType and only the fields that type fills, and raises it through Data. Unknown
 * types and non-dictionary values raise nothing. Viewport messages hold their values at the top
 * level, while every other type nests them under "data".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;

namespace GalriTix.Pdf
{
    /// <summary>
    /// JS에서 C#으로 데이터를 넘기기 위해 Bind된 객체를 위한 클래스
    /// </summary>
    public class JavascriptBoundObject
    {
        /// <summary>
        /// JS에서 data를 post하면 발생하는 이벤트
        /// </summary>
        public event EventHandler<JavascriptBoundEventArgs> Data;

        /// <summary>
        /// JS에서 post한 data를 받기 위한 메소드
        /// 이때, 대부분의 경우 data는 Dictionary 형태로 넘어오지만 단일 value도 넘어올 수 있음.
        /// </summary>
        /// <param name="data"></param>
        public void GetData(object data)
        {
            // A null post raises no event.
            if (data != null)
            {
                // Any value that is not a string-keyed dictionary, such as a single posted number
                // or string, leaves info null, so none of the branches below raise an event.
                IDictionary<string, object> info = data as IDictionary<string, object>;

                // Viewport messages keep their values at the top level rather than under "data".
                // Every listed key must be present, because a missing key makes the indexer throw
                // and nothing here catches it, while a null value converts to 0. The zoom goes
                // into PageRect.Zoom, not the Zoom property of the event args.
                if (info != null && info.ContainsKey("type") && string.Compare(info["type"].ToString(), "viewport") == 0)
                {
                    Data?.Invoke(this, new JavascriptBoundEventArgs()
                    {
                        DataType = BoundDataType.VIEWPORT,
                        PageRect = new PageRect()
                        {
                            Zoom = Convert.ToDouble(info["zoom"]),
                            X = Convert.ToDouble(info["pageX"]),
                            Y = Convert.ToDouble(info["pageY"]),
                            Width = Convert.ToDouble(info["pageWidth"]),
                            Height = Convert.ToDouble(info["pageHeight"]),
                            ViewPortWidth = Convert.ToDouble(info["viewportWidth"]),
                            ViewPortHeight = Convert.ToDouble(info["viewportHeight"])
                        }
                    });
                }

                // This test is separate from the viewport test rather than an else, and it applies
                // only to messages that also carry a "data" entry. Type strings are matched
                // case-sensitively, so "PageNumber" matches no branch.
                if (info != null && info.ContainsKey("type") && info.ContainsKey("data"))
                {
                    if (string.Compare(info["type"].ToString(), "pageNumber") == 0)
                    {
                        int pageNumber = 0;

                        // The page number is parsed from the value's text, so a boxed 7 or "7"
                        // gives page 7, while "7.5" or an empty value fails to parse and no event
                        // is raised.
                        if (int.TryParse(info["data"].ToString(), out pageNumber))
                        {
                            Data?.Invoke(this, new JavascriptBoundEventArgs()
                            {
                                DataType = BoundDataType.PAGENUMBER,
                                PageNumber = pageNumber
                            });
                        }
                    }
                    else if (string.Compare(info["type"].ToString(), "pageLength") == 0)
                    {
                        // The list is created up front, so a pageLength event is still raised when
                        // "data" is not a List<object>; in that case it reports an empty list and
                        // PageLength 0.
                        List<PageRect> pageRectList = new List<PageRect>();

                        List<object> pageList = info["data"] as List<object>;

                        if (pageList != null)
                        {
                            foreach (object item in pageList)
                            {
                                try
                                {
                                    IDictionary<string, object> pageInfo = item as IDictionary<string, object>;

                                    if (pageInfo != null)
                                    {
                                        pageRectList.Add(new PageRect() { X = Convert.ToDouble(pageInfo["x"]), Y = Convert.ToDouble(pageInfo["y"]), Width = Convert.ToDouble(pageInfo["width"]), Height = Convert.ToDouble(pageInfo["height"]) });
                                    }
                                }
                                catch (Exception)
                                {

                                }
                            }
                        }

                        Data?.Invoke(this, new JavascriptBoundEventArgs()
                        {
                            DataType = BoundDataType.PAGELENGTH,
                            PageRectList = pageRectList,
                            PageLength = pageRectList.Count
                        });
                    }
                    else if (string.Compare(info["type"].ToString(), "pageScreenRect") == 0 && info["data"] != null)
                    {
                        IDictionary<string, object> rectInfo = info["data"] as IDictionary<string, object>;

                        Data?.Invoke(this, new JavascriptBoundEventArgs()
                        {
                            DataType = BoundDataType.PAGERECT,
                            PageRect = new PageRect()
                            {
                                X = Convert.ToDouble(rectInfo["x"]),
                                Y = Convert.ToDouble(rectInfo["y"]),
                                Width = Convert.ToDouble(rectInfo["width"]),
                                Height = Convert.ToDouble(rectInfo["height"])
                            }
                        });
                    }
                    else if (string.Compare(info["type"].ToString(), "bookmarks") == 0 && info["data"] != null)
                    {
                        // The list is passed on as posted, without checking its items. If "data"
                        // is not a List<object>, the event still fires with Bookmarks null.
                        Data?.Invoke(this, new JavascriptBoundEventArgs()
                        {
                            DataType = BoundDataType.BOOKMARKS,
                            Bookmarks = info["data"] as List<object>
                        });
                    }
                    else if (string.Compare(info["type"].ToString(), "loadProgress") == 0 && info["data"] != null)
                    {
                        IDictionary<string, object> loadInfo = info["data"] as IDictionary<string, object>;

                        if (loadInfo != null)
                        {
                            string loadState = loadInfo["loadState"].ToString();
                            // This is an unboxing cast, so "progress" must arrive as a boxed int;
                            // a posted double such as 50.0 throws InvalidCastException here.
                            int loadProgress = (int)loadInfo["progress"];

                            // LoadCompleted needs both conditions at once: "success" with progress
                            // 99 and "loading" with progress 100 both report false.
                            Data?.Invoke(this, new JavascriptBoundEventArgs()
                            {
                                DataType = BoundDataType.LOADPROGRESS,
                                LoadCompleted = (string.Compare(loadState, "success") == 0 && loadProgress == 100),
                                LoadProgress = loadProgress
                            });
                        }
                        else
                        {
                            // When "data" is not a dictionary, an event is still raised, reporting
                            // not loaded and zero progress.
                            Data?.Invoke(this, new JavascriptBoundEventArgs()
                            {
                                DataType = BoundDataType.LOADPROGRESS,
                                LoadCompleted = false,
                                LoadProgress = 0,
                            });
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// JS에서 post한 데이터를 받아서 사용하기 위한 EventArgs
    /// </summary>
    public class JavascriptBoundEventArgs : EventArgs
    {
        /// <summary>
        /// 어떤 값을 post했는지 구분하기 위한 값
        /// </summary>
        public BoundDataType DataType { get; set; }

        /// <summary>
        /// 현재 페이지 넘버
        /// </summary>
        public int PageNumber { get; set; }

        /// <summary>
        /// 전체 페이지 수
        /// </summary>
        public int PageLength { get; set; }

        /// <summary>
        /// 브라우져에 비친 페이지의 좌표 정보
        /// </summary>
        public PageRect PageRect { get; set; }

        /// <summary>
        /// 문서 내의 페이지 별 좌표 정보
        /// </summary>
        public List<PageRect> PageRectList { get; set; }

        /// <summary>
        /// 북마크 정보
        /// </summary>
        public List<object> Bookmarks { get; set; }

        /// <summary>
        /// 로드 완료 여부
        /// </summary>
        public bool LoadCompleted { get; set; }

        /// <summary>
        /// Load progress as posted, with completion reported at 100. It is set only for
        /// LOADPROGRESS events and is 0 when the posted data was not a dictionary.
        /// </summary>
        public int LoadProgress { get; set; }

        /// <summary>
        /// 브라우져에 비친 페이지의 확대 비율
        /// </summary>
        public double Zoom { get; set; }
    }
}
