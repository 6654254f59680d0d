/* Plain stand-in for a native logic module (the grouper that PluginManager loads), built as
 * Plugins/DEMO_x64.dll. It speaks the JSON protocol and groups from the payload alone: an episode
 * with a blank required input field gets errors and HRG "UZ01Z", any other episode the first three
 * characters of its first Diagnosis followed by "Z"; a blank required spell field is an error of
 * the spell. It holds no real grouping logic. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <cjson/cJSON.h>

static char *schemaText = NULL;
static cJSON *schema = NULL;

int GetVersion(void) { return 11; }
const char *CS_PluginName(void) { return "DEMO"; }
int CS_VersionMjr(void) { return 1; }
int CS_VersionMnr(void) { return 0; }
const char *CS_ProtocolFormat(void) { return "JSON"; }
const char *CS_Description(void) { return "Demonstration logic module"; }

/* Reads schema.json from the data folder; false (0) when it is missing. */
int CS_Prepare(const char *dataDir)
{
    char path[4096];
    FILE *f;
    long size;

    snprintf(path, sizeof(path), "%sschema.json", dataDir);
    f = fopen(path, "rb");
    if (f == NULL)
        return 0;
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    fseek(f, 0, SEEK_SET);
    free(schemaText);
    schemaText = calloc(size + 1, 1);
    fread(schemaText, 1, size, f);
    fclose(f);
    cJSON_Delete(schema);
    schema = cJSON_Parse(schemaText);
    return schema != NULL;
}

/* Returns the text's length and copies it only when it fits, terminator included. */
static int Reply(const char *text, char *out, int size)
{
    int length = (int)strlen(text);
    if (length < size)
        memcpy(out, text, length + 1);
    return length;
}

int CS_GetSchema(char *out, int size)
{
    return Reply(schemaText != NULL ? schemaText : "", out, size);
}

static cJSON *FindMode(const char *algorithm)
{
    cJSON *mode;
    cJSON_ArrayForEach(mode, cJSON_GetObjectItem(cJSON_GetObjectItem(schema, "SpellEpisode"), "Modes"))
    {
        cJSON *name = cJSON_GetObjectItem(mode, "Name");
        if (cJSON_IsString(name) && algorithm != NULL && strcmp(name->valuestring, algorithm) == 0)
            return mode;
    }
    return NULL;
}

static int IsBlank(const cJSON *value)
{
    return !cJSON_IsString(value) || value->valuestring[0] == '\0';
}

static void AddError(cJSON *errors, const char *field, const char *index, const char *section)
{
    cJSON *error = cJSON_CreateObject();
    cJSON_AddStringToObject(error, "Field", field);
    cJSON_AddStringToObject(error, "Message", "is blank");
    cJSON_AddStringToObject(error, "Value", "");
    cJSON_AddStringToObject(error, "Index", index);
    cJSON_AddStringToObject(error, "Section", section);
    cJSON_AddItemToArray(errors, error);
}

/* Adds an error for each required field of the schema's list that is blank in values (an array
 * field by its first slot). */
static void CheckRequired(cJSON *fields, cJSON *values, cJSON *errors, const char *section)
{
    cJSON *field;
    cJSON_ArrayForEach(field, fields)
    {
        const char *name = cJSON_GetStringValue(cJSON_GetObjectItem(field, "Name"));
        const char *type = cJSON_GetStringValue(cJSON_GetObjectItem(field, "Type"));
        cJSON *value = cJSON_GetObjectItem(values, name);
        if (!cJSON_IsTrue(cJSON_GetObjectItem(field, "required")))
            continue;
        if (cJSON_IsArray(value) || (type != NULL && strcmp(type, "stringarray") == 0))
        {
            if (IsBlank(cJSON_GetArrayItem(value, 0)))
                AddError(errors, name, "0", section);
        }
        else if (IsBlank(value))
            AddError(errors, name, "", section);
    }
}

int CS_Process(int versionMnr, const char *payload, char *out, int size)
{
    cJSON *input = cJSON_Parse(payload);
    cJSON *reply = cJSON_CreateObject();
    cJSON *spellErrors = cJSON_CreateArray();
    cJSON *episodes = cJSON_CreateArray();
    cJSON *mode = FindMode(cJSON_GetStringValue(cJSON_GetObjectItem(input, "Algorithm")));
    cJSON *episode;
    char spellHrg[8] = "UZ01Z";
    char *text;
    int length;

    CheckRequired(cJSON_GetObjectItem(mode, "InputSpellFields"), cJSON_GetObjectItem(input, "Spell"), spellErrors, "spell");

    cJSON_ArrayForEach(episode, cJSON_GetObjectItem(input, "Episodes"))
    {
        cJSON *result = cJSON_CreateObject();
        cJSON *errors = cJSON_CreateArray();
        cJSON *error;
        cJSON *diagnosis = cJSON_GetArrayItem(cJSON_GetObjectItem(episode, "Diagnosis"), 0);
        char hrg[8] = "UZ01Z";

        CheckRequired(cJSON_GetObjectItem(mode, "InputEpisodeFields"), episode, errors, "episode");

        if (cJSON_GetArraySize(errors) == 0 && !IsBlank(diagnosis))
            snprintf(hrg, sizeof(hrg), "%.3sZ", diagnosis->valuestring);
        if (cJSON_GetArraySize(errors) == 0 && strcmp(spellHrg, "UZ01Z") == 0)
            strcpy(spellHrg, hrg);

        cJSON_ArrayForEach(error, errors)
            cJSON_AddItemToArray(spellErrors, cJSON_Duplicate(error, 1));

        cJSON_AddItemToObject(result, "Id", cJSON_Duplicate(cJSON_GetObjectItem(episode, "Id"), 1));
        cJSON_AddBoolToObject(result, "Success", cJSON_GetArraySize(errors) == 0);
        cJSON_AddStringToObject(result, "HRG", hrg);
        cJSON_AddItemToObject(result, "Errors", errors);
        cJSON_AddItemToArray(episodes, result);
    }

    cJSON_AddBoolToObject(reply, "Success", mode != NULL && cJSON_GetArraySize(spellErrors) == 0);
    cJSON_AddItemToObject(reply, "Errors", spellErrors);
    cJSON_AddStringToObject(reply, "HRG", spellHrg);
    cJSON_AddItemToObject(reply, "Episodes", episodes);

    text = cJSON_PrintUnformatted(reply);
    length = Reply(text, out, size);
    cJSON_free(text);
    cJSON_Delete(reply);
    cJSON_Delete(input);
    return length;
}
