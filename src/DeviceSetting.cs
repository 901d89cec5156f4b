/*
 * Three settings dialogs that copy values from LDB.Cfg into form fields on load and write them
 * back when Save is clicked, then close with EndDialog(1). The weight voice dialog keeps an
 * ordered list of the checked speech items. Every checkbox toggle or text edit rebuilds a preview
 * sentence from that list, and clicking the preview reads it aloud through a TTS object that is
 * created on first use. The check voice dialog stores only a speech rate and uses a fixed sample
 * phrase. The auto pack dialog checks each field tagged with ldb_key before storing it.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "setting/weight_voice_setting.html", Title = "称重语音设置", Style = Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX, Width = 400, Height = 270)]
    class WeightVoiceSettingWindow : BaseWindow<bool>
    {
        /// <summary>
        /// Keys of the checked speech items, in the order they are spoken. The saved order is
        /// loaded first, and keys checked later are appended at the end. Save joins the list with
        /// commas.
        /// </summary>
        private List<string> speakList;
        /// <summary>
        /// Created on the first preview click and reused after that. Any exception from creating it
        /// or from speaking is caught and shown as an alert.
        /// </summary>
        private TTS tts;
        protected override void OnLoad()
        {
            Q("#speak_voice").SetValue(LDB.Cfg.Get("weight_voice_use_new", 1));
            Q("#voice_rate").SetValue(LDB.Cfg.Get("weight_voice_rate", 0));
            string speakInfo = LDB.Cfg.Get("weight_voice_speak_info", "weight");
            // A stored value such as "weight,prop1" becomes ["weight","prop1"]. The loop below
            // drops any key that no longer has a matching checkbox.
            speakList = new List<string>(speakInfo.Split(','));
            // The two custom text fields are filled before the loop because the preview reads
            // their current values.
            Q("[key_info='prop1']").SetValue(LDB.Cfg.Get("weight_voice_speak_prop1", string.Empty));
            Q("[key_info='prop2']").SetValue(LDB.Cfg.Get("weight_voice_speak_prop2", string.Empty));
            string speakShow = string.Empty;
            // After a removal, i-- keeps the index on the next key. For ["a","x","b"] with "x"
            // missing, i returns to 0, is then incremented to 1, and so lands on "b".
            for (int i = 0; i < speakList.Count; i++)
            {
                string id = speakList[i];
                Element e = Q(string.Format("[key={0}]", id));
                if (e == null)
                {
                    speakList.Remove(id);
                    i--;
                }
                else
                {
                    e.SetValue(true);
                    // prop1 and prop2 speak whatever the user typed in the linked key_info field.
                    // Every other key speaks the sample text in its demo_str attribute.
                    if (id.Equals("prop1"))
                    {
                        speakShow += Q("[key_info='prop1']").StringValue + " ";
                    }
                    else if (id.Equals("prop2"))
                    {
                        speakShow += Q("[key_info='prop2']").StringValue + " ";
                    }
                    else
                    {
                        speakShow += e.Attr("demo_str") + " ";
                    }
                }
                
            }
            Q("#speak_show").SetText(speakShow);
        }

        protected override void OnUnload()
        {
           
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            LDB.Cfg["weight_voice_use_new"] = Q("#speak_voice").IntegerValue;
            LDB.Cfg["weight_voice_rate"] = Q("#voice_rate").IntegerValue;
            // For example, ["weight","prop1"] is saved as "weight,prop1", which is the format
            // OnLoad splits.
            LDB.Cfg["weight_voice_speak_info"] = string.Join(",", speakList);
            LDB.Cfg["weight_voice_speak_prop1"] = Q("[key_info='prop1']").StringValue;
            LDB.Cfg["weight_voice_speak_prop2"] = Q("[key_info='prop2']").StringValue;
            EndDialog(1);
        }

        /// <summary>
        /// Unchecking removes the key only if it is listed. Checking appends it at the end, so the
        /// preview follows the order in which items were checked.
        /// </summary>
        [ButtonStateChanged("[key]")]
        void OnSelectDeviceType(Element e)
        {
            string key = e.Attr("key");
            if (e.BoolValue == false && speakList.IndexOf(key) >= 0)
            {
                speakList.Remove(key);
            }
            else if (e.BoolValue == true)
            {
                speakList.Add(key);
            }
            refSpeakInfo();
        }

        [MouseUp("#speak_show")]
        void speakTest()
        {
            // Reads the preview text, so the test speaks exactly what is shown. An empty preview
            // does nothing.
            string speakMsg=Q("#speak_show").Text;
            if (string.IsNullOrEmpty(speakMsg))
            {
                return;
            }
            try
            {
                if(tts==null)
                {
                    tts=new TTS();
                }
                // The rate is read at click time, so a changed slider takes effect before it is
                // saved.
                tts.SetRate(Q("#voice_rate").IntegerValue);
                tts.Speak(speakMsg);
            }
            catch
            {
                Alert("TTS引擎加载失败\n请检查或安装“微软TTS语音引擎”后重新配置声音播报");
            }
        }

        /// <summary>
        /// Also runs when a key_info text field is edited. Every key in speakList has an element
        /// here: OnLoad drops keys that lack one, and OnSelectDeviceType adds only keys read from
        /// existing elements.
        /// </summary>
        [EditValueChanged("[key_info]")]
        void refSpeakInfo()
        {
            string speakShow=string.Empty;
            for (int i = 0; i < speakList.Count;i++)
            {
                string id = speakList[i];
                Element e = Q(string.Format("[key={0}]", id));
                if (id.Equals("prop1"))
                {
                    speakShow += Q("[key_info='prop1']").StringValue + " ";
                }
                else if (id.Equals("prop2"))
                {
                    speakShow += Q("[key_info='prop2']").StringValue + " ";
                }
                else
                {
                    speakShow += e.Attr("demo_str") + " ";
                }

            }
            Q("#speak_show").SetText(speakShow);
        }
    }

    /// <summary>
    /// Stores only the speech rate. The preview text is a fixed sample used for test playback.
    /// </summary>
    [Window(View = "setting/check_voice_setting.html", Title = "验货语音设置", Style = Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX, Width = 400, Height = 180)]
    class CheckVoiceSettingWindow : BaseWindow<bool>
    {
        private TTS tts;
        protected override void OnLoad()
        {
            Q("#voice_rate").SetValue(LDB.Cfg.Get("check_voice_rate", 0));
            // This phrase is never saved. It is only what speakTest reads aloud.
            string speakShow = "易碎货品";
            Q("#speak_show").SetText(speakShow);
        }

        protected override void OnUnload()
        {

        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            LDB.Cfg["check_voice_rate"] = Q("#voice_rate").IntegerValue;
            EndDialog(1);
        }

        [MouseUp("#speak_show")]
        void speakTest()
        {
            string speakMsg = Q("#speak_show").Text;
            if (string.IsNullOrEmpty(speakMsg))
            {
                return;
            }
            try
            {
                if (tts == null)
                {
                    tts = new TTS();
                }
                tts.SetRate(Q("#voice_rate").IntegerValue);
                tts.Speak(speakMsg);
            }
            catch
            {
                Alert("TTS引擎加载失败\n请检查或安装“微软TTS语音引擎”后重新配置声音播报");
            }
        }
    }


    /// <summary>
    /// The fallbacks passed to LDB.Cfg.Get below are the same defaults that OnClickLoad restores.
    /// </summary>
    [Window(View = "setting/auto_pack.html", Title = "自动打包设置", Style = Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX, Width = 400, Height = 500)]
    class AutoPackSettingWindow : BaseWindow<bool>
    {
        protected override void OnLoad()
        {
            Q("#web_post").SetValue(LDB.Cfg.Get("auto_pack_web_post", 9999));
            Q("#web_subpath").SetValue(LDB.Cfg.Get("auto_pack_web_subpath", string.Empty));
            Q("#barcode").SetValue(LDB.Cfg.Get("auto_pack_web_barcode", "barcode"));
            Q("#logistics_no").SetValue(LDB.Cfg.Get("auto_pack_web_logistics_no", "logistics_no"));
            Q("#error_msg").SetValue(LDB.Cfg.Get("auto_pack_web_error_msg", "msg"));
            Q("#encode").SetValue(LDB.Cfg.Get("auto_pack_web_encode", "code"));
            Q("#true_code").SetValue(LDB.Cfg.Get("auto_pack_web_trueCode", "0"));
            Q("#false_code").SetValue(LDB.Cfg.Get("auto_pack_web_falseCode", "1"));
            // The loop audio flag is written separately in OnClickSave, not through the ldb_key
            // loop.
            Q("#loop_audio").SetValue(LDB.Cfg.Get("auto_pack_pack_loop_audio", false));
            Q("#data_name").SetValue(LDB.Cfg.Get("auto_pack_web_data_name","data"));
            Q("#logistics_type").SetValue(LDB.Cfg.Get("auto_pack_web_logistics_code", "logistic_type"));
            Q("#trade_no").SetValue(LDB.Cfg.Get("auto_pack_web_trade_no", "trade_no"));
        }

        protected override void OnUnload()
        {

        }

        /// <summary>
        /// Restores the defaults only when #pack_parameter is 0 or 1. Any other value leaves the
        /// fields unchanged. The loop audio checkbox is never reset here.
        /// </summary>
        [Click("#load")]
        void OnClickLoad()
        {
            int packParameter = (int)Q("#pack_parameter").GetValue();
            if (packParameter == 1 || packParameter == 0)
            {
                Q("#web_post").SetValue(9999);
                Q("#web_subpath").SetValue(string.Empty);
                Q("#barcode").SetValue("barcode");
                Q("#logistics_no").SetValue("logistics_no");
                Q("#error_msg").SetValue("msg");
                Q("#encode").SetValue("code");
                Q("#true_code").SetValue("0");
                Q("#false_code").SetValue("1");
                Q("#data_name").SetValue("data");
                Q("#logistics_type").SetValue("logistic_type");
                Q("#trade_no").SetValue("trade_no");
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // The ldb_key attribute in the markup names the config key, so the markup decides
            // which fields are saved.
            List<Element> lis = A("[ldb_key]");
            foreach (Element el in lis)
            {
                string key = el.Attr("ldb_key");
                // The label is the parent's text up to the first colon. It is used in alert
                // messages and to recognise the port field.
                string title = el.Parent.StringValue;
                string[] s1 = title.Split(':');
                string ss = s1[0];
                string val = el.StringValue.Trim();
                // The port field is recognised by its label, not its key, and is stored as an
                // integer. A value of 0 is rejected.
                if (ss.Equals("网络端口号"))
                {
                    if (el.IntegerValue == 0)
                    {
                        Alert("请填写" + ss);
                        // Returning here keeps the dialog open, but fields earlier in the loop
                        // have already been written to LDB.Cfg.
                        return;
                    }
                    LDB.Cfg[key] = el.IntegerValue;
                    continue;
                }
                // Fields marked with not_need may be left empty. Every other field must have text
                // after trimming.
                if (!el.Test("[not_need]") && string.IsNullOrEmpty(val))
                {
                    Alert("请填写" + ss);
                    return;
                }
                // A non-empty subpath must start with "/": "/pack" is accepted and "pack" is
                // rejected.
                if ("auto_pack_web_subpath".Equals(key) && !string.IsNullOrEmpty(val) && !val.StartsWith("/"))
                {
                    Alert(ss + "需/开头");
                    return;
                }
                LDB.Cfg[key] = el.StringValue.Trim();
            }
            LDB.Cfg["auto_pack_pack_loop_audio"] = Q("#loop_audio").BoolValue;
            EndDialog(1);
        }
    }
}
