/*
 * Handlers for the workflow properties panel. Most of them add a {{field}} placeholder to the end
 * of one text property of the selected node, reading and writing it through
 * GetNodeProperty/SetNodeProperty or the Http variants. The data source handlers save the chosen
 * id and copy values from the matching entry in _dataSources into the node. DeleteSelected removes
 * the current selection from Diagram and then redraws it. The two script validators post the
 * script to the scripting endpoint and keep the result in per-script flags, calling
 * StateHasChanged before and after the request so the UI can show progress.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Blazor.Diagrams.Core.Models;
using Blazor.Diagrams.Core;

using Microsoft.Extensions.Localization;
using FendaVio.Shared.Models;
using System.Net.Http.Json;

namespace FendaVio.UI.Components.Workflow
{
    public partial class WorkflowPropertiesPanel : ComponentBase
    {
        private void AppendToBody(string fieldName)
        {
            // Does nothing when no node is selected. Otherwise it adds a space and the placeholder
            // to the end of the current text. For example, "Hi" with fieldName "Name" becomes "Hi
            // {{Name}}". A null value concatenates as empty, which gives " {{Name}}".
            if (SelectedNode is null) return;
            var current = GetNodeProperty(SelectedNode.Id, "Body");
            var next = current + " {{" + fieldName + "}}";
            SetNodeProperty(SelectedNode.Id, "Body", next);
        }

        private void AppendToNotificationMessage(string fieldName)
        {
            if (SelectedNode is null) return;
            // Uses the same "Message" key as AppendToLogMessage, so both editors write to one
            // shared property.
            var current = GetNodeProperty(SelectedNode.Id, "Message");
            var next = current + " {{" + fieldName + "}}";
            SetNodeProperty(SelectedNode.Id, "Message", next);
        }

        private void AppendToLogMessage(string fieldName)
        {
            if (SelectedNode is null) return;
            var current = GetNodeProperty(SelectedNode.Id, "Message");
            var next = current + " {{" + fieldName + "}}";
            SetNodeProperty(SelectedNode.Id, "Message", next);
        }

        private void AppendToVariableValue(string fieldName)
        {
            if (SelectedNode is null) return;
            var current = GetNodeProperty(SelectedNode.Id, "VariableValue");
            var next = current + " {{" + fieldName + "}}";
            SetNodeProperty(SelectedNode.Id, "VariableValue", next);
        }

        private void AppendToPdfContent(string fieldName)
        {
            if (SelectedNode is null) return;
            var current = GetNodeProperty(SelectedNode.Id, "HtmlContent");
            var next = current + " {{" + fieldName + "}}";
            SetNodeProperty(SelectedNode.Id, "HtmlContent", next);
        }

        private void AppendToQuery(string fieldName)
        {
            if (SelectedNode is null) return;
            var current = GetNodeProperty(SelectedNode.Id, "Query");
            var next = current + " {{" + fieldName + "}}";
            SetNodeProperty(SelectedNode.Id, "Query", next);
        }

        private void AppendToPrompt(string fieldName)
        {
            if (SelectedNode is null) return;
            var current = GetNodeProperty(SelectedNode.Id, "Prompt");
            var next = current + " {{" + fieldName + "}}";
            SetNodeProperty(SelectedNode.Id, "Prompt", next);
        }

        private void OnHttpDataSourceChanged(string nodeId, string? dataSourceId)
        {
            // The id is saved even when it is null or empty, which clears the earlier choice.
            SetNodeProperty(nodeId, "DataSourceId", dataSourceId);
            
            if (!string.IsNullOrEmpty(dataSourceId))
            {
                var ds = _dataSources.FirstOrDefault(x => x.Id == dataSourceId);
                if (ds != null)
                {
                    // Unlike OnDataSourceChanged, this always replaces the existing Url, including
                    // one the user typed. An id with no match in _dataSources changes only
                    // DataSourceId.
                    SetHttpProperty(nodeId, "Url", ds.QueryOrPath);
                }
            }
        }

        private void AppendToHttpUrl(string fieldName)
        {
            if (SelectedNode is null) return;
            // Uses the Http getter and setter, not the generic node ones.
            var current = GetHttpProperty(SelectedNode.Id, "Url");
            var next = current + " {{" + fieldName + "}}";
            SetHttpProperty(SelectedNode.Id, "Url", next);
        }

        private void AppendToHttpBody(string fieldName)
        {
            if (SelectedNode is null) return;
            var current = GetHttpProperty(SelectedNode.Id, "Body");
            var next = current + " {{" + fieldName + "}}";
            SetHttpProperty(SelectedNode.Id, "Body", next);
        }

        private void OnDataSourceChanged(string nodeId, string? dataSourceId)
        {
            // The id is stored first and unconditionally. The values below are only copied when
            // the id matches a known data source.
            SetNodeProperty(nodeId, "DataSourceId", dataSourceId);
            
            if (!string.IsNullOrEmpty(dataSourceId))
            {
                var ds = _dataSources.FirstOrDefault(x => x.Id == dataSourceId);
                if (ds != null)
                {
                    // Update the ConnectionString property of the node from the DataSource definition
                    SetNodeProperty(nodeId, "ConnectionString", ds.ConnectionString);
                    
                    // Update the query if it's currently empty
                    if (string.IsNullOrEmpty(GetNodeProperty(nodeId, "Query")))
                    {
                        // If a query is already set, it is kept and not replaced by the data
                        // source default.
                        SetNodeProperty(nodeId, "Query", ds.QueryOrPath);
                    }
                }
            }
        }

        private void DeleteSelected()
        {
            // Groups are checked first, because a group would also pass the plain non-null node
            // test below. A selected node takes precedence over a selected link.
            if (SelectedNode is GroupModel group)
            {
                Diagram!.Groups.Remove(group);
            }
            else if (SelectedNode is not null)
            {
                Diagram!.Nodes.Remove(SelectedNode);
            }
            else if (SelectedLink is not null)
            {
                Diagram!.Links.Remove(SelectedLink);
            }
            // Runs even when nothing was selected or removed.
            RefreshDiagram();
        }

        private async Task ValidatePreScriptAsync()
        {
            // A node must already be selected, since the null-forgiving operator skips the null
            // check.
            var prescript = GetNodeProperty(SelectedNode!.Id, "PreScript");
            if (string.IsNullOrWhiteSpace(prescript))
            {
                // A blank script returns without touching the flags, so the previous validation
                // result stays on screen.
                return;
            }

            _preScriptValidating = true;
            _preScriptError = null;
            _preScriptSuccess = false;
            // Re-renders before the await so the validating state is shown while the request is in
            // flight.
            StateHasChanged();

            try
            {
                var client = ClientFactory.CreateClient("account");
                var response = await client.PostAsJsonAsync("/api/scripting/validate", new { Script = prescript });

                // A non-success status or a null body leaves success false and error null, which
                // shows neither outcome.
                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<ValidateScriptResponse>();
                    if (result != null)
                    {
                        _preScriptSuccess = result.Success;
                        _preScriptError = result.Error;
                    }
                }
            }
            catch (Exception ex)
            {
                // Network or deserialization failures are shown as the error text instead of
                // propagating.
                _preScriptError = ex.Message;
            }
            finally
            {
                // Runs on every path after the request starts, so the validating indicator is
                // always cleared.
                _preScriptValidating = false;
                StateHasChanged();
            }
        }

        private async Task ValidatePostScriptAsync()
        {
            // Mirrors ValidatePreScriptAsync but uses the PostScript property and the _postScript*
            // fields, so the two results are kept separately.
            var postscript = GetNodeProperty(SelectedNode!.Id, "PostScript");
            if (string.IsNullOrWhiteSpace(postscript))
            {
                return;
            }

            _postScriptValidating = true;
            _postScriptError = null;
            _postScriptSuccess = false;
            StateHasChanged();

            try
            {
                var client = ClientFactory.CreateClient("account");
                var response = await client.PostAsJsonAsync("/api/scripting/validate", new { Script = postscript });

                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<ValidateScriptResponse>();
                    if (result != null)
                    {
                        _postScriptSuccess = result.Success;
                        _postScriptError = result.Error;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed request shows the exception message as the post-script error.
                _postScriptError = ex.Message;
            }
            finally
            {
                // Clears the post-script busy flag and re-renders whether the request succeeded,
                // failed or threw.
                _postScriptValidating = false;
                StateHasChanged();
            }
        }
    }
}
