using TallComponents.PDF.Forms.Fields;
using TallComponents.PDF.Annotations.Widgets;

namespace CaldaTra;

/// <summary>
/// All Actions are an abstraction for interaction with the underlying PDF, but interaction with JavaScript for the user is also required. 
/// For this purpose, the function <see cref="ExecuteAction"/> executes the XFA actions of a field or widget for a given event.
/// </summary>
public static class ActionExecutor
{
    private static XfaActionCollection GetActions(Field tcField, UpdateEventType eventType)
    {
        // A null field or a field without XFA info means there are no actions.
        var fieldActions = tcField?.XfaInfo;
        if (fieldActions == null)
        {
            return null;
        }

        return eventType switch
        {
            UpdateEventType.Click => fieldActions?.ClickActions,
            UpdateEventType.MouseEnter => fieldActions?.MouseEnterActions,
            UpdateEventType.MouseExit => fieldActions?.MouseExitActions,
            UpdateEventType.MouseUp => fieldActions?.MouseUpActions,
            UpdateEventType.MouseDown => fieldActions?.MouseDownActions,
            UpdateEventType.Enter => fieldActions?.EnterActions,
            UpdateEventType.Exit => fieldActions?.ExitActions,
            UpdateEventType.Change => fieldActions?.ChangeActions,
            _ => null
        };
    }

    private static XfaActionCollection GetActions(Widget tcWidget, UpdateEventType eventType)
    {
        var widgetActions = tcWidget?.XfaInfo;
        if (widgetActions == null)
        {
            return null;
        }

        return eventType switch
        {
            UpdateEventType.Click => widgetActions?.ClickActions,
            UpdateEventType.MouseEnter => widgetActions?.MouseEnterActions,
            UpdateEventType.MouseExit => widgetActions?.MouseExitActions,
            UpdateEventType.MouseUp => widgetActions?.MouseUpActions,
            UpdateEventType.MouseDown => widgetActions?.MouseDownActions,
            UpdateEventType.Enter => widgetActions?.EnterActions,
            UpdateEventType.Exit => widgetActions?.ExitActions,
            UpdateEventType.Change => widgetActions?.ChangeActions,
            _ => null
        };
    }

    public static ChangeState ExecuteAction(Field field, UpdateEventType eventType,
        Widget widget, XfaActionArgs actionArgs = null)
    {
        // Retrieve the actions for each JavaScript event

        // We need to choose one widget to retrieve actions from, but we don't know which one triggered the event
        Widget chosenWidget = null;
        if (widget is null)
        {
            // With no widget given, the field's first widget stands in. A field with no widgets
            // gives null, and then only the field actions apply.
            chosenWidget = (field.Widgets?.Count ?? 0) > 0 ? field.Widgets[0] : null;
        }
        else
        {
            chosenWidget = widget;
        }

        var fieldActions = GetActions(field, eventType);
        var widgetActions = GetActions(chosenWidget, eventType);

        // A null collection counts as having no actions, because null > 0 is false.
        var fieldHasActions = fieldActions?.Count > 0;
        var widgetHasActions = widgetActions?.Count > 0;

        // Widget events have a higher priority; When widget events exist, field events are never executed
        if (widgetHasActions)
        {
            widgetActions.Execute(actionArgs);
        }
        // If no widget event exists, execute the field's event as fallback
        else if (fieldHasActions)
        {
            fieldActions.Execute(actionArgs);
        }

        // Return the appropriate ChangeState
        if (!(fieldHasActions || widgetHasActions))
            return ChangeState.Unchanged;
        // Scripts ran but may have changed nothing, so the caller cannot assume the document is
        // unchanged.
        return ChangeState.Uncertain;
    }
}
