/*
 * Sets a start and end time for pausing picklist fetching. Non-empty values in SetTimeParams
 * pre-fill the two inputs. After confirmation, save writes the inputs back into args, passes them
 * to a database check and closes with 1.
 */
using CommonUtil;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
public class SetTimeParams
{
    public string startTime = string.Empty;
    public string endTime = string.Empty;
}

/// <summary>
/// 时间设置窗口. 
/// </summary>
[Window(View = "setting/set_time.html", Title = "设置时间",
Width = 400, Height = 300, Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX)]
class SetTimeWindow : BaseWindow<SetTimeParams>
{
    public SetTimeWindow()
        : base()
    { }

    protected override void OnLoad()
    {
        // An empty string leaves that input at its view default.
        if (args.startTime != string.Empty)
            Q("#pause_fetch_picklist_start_time").SetValue(args.startTime);
        if (args.endTime != string.Empty)
            Q("#pause_fetch_picklist_end_time").SetValue(args.endTime);
    }

    [Click("#btn_save")]
    void OnClickSave()
    {
        args.startTime = Q("#pause_fetch_picklist_start_time").StringValue;
        args.endTime = Q("#pause_fetch_picklist_end_time").StringValue;
        // The inputs are already copied into args before this prompt, so cancelling still leaves
        // the edited values in args.
        if (!Confirm("确认要使用所设置的时间吗？"))
            return;
        args.startTime = Q("#pause_fetch_picklist_start_time").StringValue;
        args.endTime = Q("#pause_fetch_picklist_end_time").StringValue;
        // If this call throws, EndDialog is not reached and the dialog stays open.
        DB.Call("setting.CommonFlag.checkPickGroupPauseFetchPicklistTime", args.startTime, args.endTime);
        EndDialog(1);
    }
}
}
