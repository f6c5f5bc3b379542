/*
 * Stand-in for the native CoronaBGMPlayer.FSM.dll, whose source is not in the tree: the music state
 * machine that FSM.cs drives. Built by CoronaBGMPlayer.FSM.targets with gcc into a shared library
 * named exactly CoronaBGMPlayer.FSM.dll.
 *
 * The game talks to it through the pipe in lines of text ending in '\n', words split by spaces:
 *   player <slot>              the local player's slot
 *   start                      a match starts: NormalTrack, the loss record is cleared
 *   end                        the match ends: MenuTrack
 *   mute / unmute              the host stops / resumes its music
 *   destroyed <slot> <hash>    a unit of that player was destroyed; hash is FSM.EAHash of its type name
 * While a match runs, tick() weighs the losses of the last `interval` seconds (weight from the table,
 * 1 for a unit not listed): below fightThreshold in total the state is NormalTrack; otherwise
 * AdvantageTrack when the enemies lost at least advantageThreshold times what the local player lost,
 * DisadvantageTrack when the local player lost at least disadvantageThreshold times what the enemies
 * lost, else FightTrack. Each tick also hands the sums to the host's Lua as the globals ownLoss and
 * enemyLoss.
 */
#include <stdarg.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))
#define LINE_CAPACITY 1024

typedef void (*callback_t)(const char* message, void* custom);

enum { MENU, NORMAL, FIGHT, ADVANTAGE, DISADVANTAGE, STATE_COUNT };
static const char* const stateNames[STATE_COUNT] = { "MenuTrack", "NormalTrack", "FightTrack", "AdvantageTrack", "DisadvantageTrack" };

typedef struct { uint32_t hash; double weight; } unitWeight;
typedef struct { double time; double weight; bool own; } loss;

typedef struct
{
    int player;
    int state;
    bool muted;
    bool inMatch;
    callback_t callback;
    void* callbackCustom;
    callback_t callLua;
    void* callLuaCustom;
    unitWeight* weights;
    size_t weightCount;
    double interval, fightThreshold, advantageThreshold, disadvantageThreshold;
    loss* losses;
    size_t lossCount, lossCapacity;
    char line[LINE_CAPACITY];
    size_t lineLength;
    bool lineTooLong;
} fsm;

static double now(void)
{
    struct timespec time;
    clock_gettime(CLOCK_MONOTONIC, &time);
    return time.tv_sec + time.tv_nsec / 1e9;
}

static void report(callback_t target, void* custom, const char* format, ...)
{
    char message[LINE_CAPACITY + 64];
    va_list arguments;
    if (target == NULL) return;
    va_start(arguments, format);
    vsnprintf(message, sizeof message, format, arguments);
    va_end(arguments);
    target(message, custom);
}
#define LOG(machine, ...) report((machine)->callback, (machine)->callbackCustom, __VA_ARGS__)

static void changeState(fsm* machine, int state)
{
    if (machine->state != state) LOG(machine, "FSM: %s => %s", stateNames[machine->state], stateNames[state]);
    machine->state = state;
}

static double weightOf(const fsm* machine, uint32_t hash)
{
    for (size_t i = 0; i < machine->weightCount; i++)
        if (machine->weights[i].hash == hash) return machine->weights[i].weight;
    return 1;
}

static void resetMatch(fsm* machine)
{
    machine->inMatch = false;
    machine->lossCount = 0;
    changeState(machine, MENU);
}

static void handleLine(fsm* machine, const char* line)
{
    int slot;
    unsigned long hash;
    if (sscanf(line, "player %d", &slot) == 1)
    {
        machine->player = slot;
        LOG(machine, "FSM: local player %d", slot);
    }
    else if (strcmp(line, "start") == 0)
    {
        machine->inMatch = true;
        machine->lossCount = 0;
        changeState(machine, NORMAL);
    }
    else if (strcmp(line, "end") == 0) resetMatch(machine);
    else if (strcmp(line, "mute") == 0) machine->muted = true;
    else if (strcmp(line, "unmute") == 0) machine->muted = false;
    else if (sscanf(line, "destroyed %d %lu", &slot, &hash) == 2)
    {
        if (machine->lossCount == machine->lossCapacity)
        {
            machine->lossCapacity = machine->lossCapacity * 2 + 16;
            machine->losses = realloc(machine->losses, machine->lossCapacity * sizeof(loss));
        }
        machine->losses[machine->lossCount++] = (loss){ now(), weightOf(machine, (uint32_t)hash), slot == machine->player };
    }
    else LOG(machine, "FSM: unknown message `%s`", line);
}

EXPORT uint32_t getStateNames(const char** names, uint32_t size)
{
    for (uint32_t i = 0; names != NULL && i < size && i < STATE_COUNT; i++) names[i] = stateNames[i];
    return STATE_COUNT;
}

EXPORT fsm* construct(void)
{
    fsm* machine = calloc(1, sizeof(fsm));
    machine->interval = 15;
    machine->fightThreshold = 3;
    machine->advantageThreshold = 2.5;
    machine->disadvantageThreshold = 2.5;
    return machine;
}

EXPORT void destroy(fsm* machine)
{
    free(machine->weights);
    free(machine->losses);
    free(machine);
}

EXPORT void setPlayer(fsm* machine, int player) { machine->player = player; }

EXPORT int getPlayer(fsm* machine) { return machine->player; }

EXPORT void setCallback(fsm* machine, callback_t callback, void* custom)
{
    machine->callback = callback;
    machine->callbackCustom = custom;
}

EXPORT void setCallLua(fsm* machine, callback_t callLua, void* custom)
{
    machine->callLua = callLua;
    machine->callLuaCustom = custom;
}

/* Data comes in pieces that need not end on a line; a line too long for the buffer is dropped. */
EXPORT void fillData(fsm* machine, const uint8_t* data, uint32_t size)
{
    for (uint32_t i = 0; i < size; i++)
    {
        char c = (char)data[i];
        if (c == '\n')
        {
            if (machine->lineLength > 0 && machine->line[machine->lineLength - 1] == '\r') machine->lineLength--;
            machine->line[machine->lineLength] = '\0';
            if (machine->lineTooLong) LOG(machine, "FSM: dropped a line longer than %d bytes", LINE_CAPACITY - 1);
            else if (machine->lineLength > 0) handleLine(machine, machine->line);
            machine->lineLength = 0;
            machine->lineTooLong = false;
        }
        else if (machine->lineLength < LINE_CAPACITY - 1) machine->line[machine->lineLength++] = c;
        else machine->lineTooLong = true;
    }
}

/* The game is gone: its match, its mute and any half line with it. */
EXPORT void notifyConnectionLost(fsm* machine)
{
    resetMatch(machine);
    machine->muted = false;
    machine->lineLength = 0;
    machine->lineTooLong = false;
    LOG(machine, "FSM: connection lost");
}

/* Unknown names give NULL and leave the state as it was. */
EXPORT const char* setState(fsm* machine, const char* name)
{
    for (int i = 0; i < STATE_COUNT; i++)
    {
        if (strcmp(name, stateNames[i]) == 0)
        {
            changeState(machine, i);
            return stateNames[i];
        }
    }
    LOG(machine, "FSM: unknown state `%s`", name);
    return NULL;
}

EXPORT const char* tick(fsm* machine)
{
    if (machine->inMatch)
    {
        double since = now() - machine->interval, own = 0, enemy = 0;
        size_t kept = 0;
        for (size_t i = 0; i < machine->lossCount; i++)
        {
            if (machine->losses[i].time < since) continue;
            machine->losses[kept++] = machine->losses[i];
            if (machine->losses[i].own) own += machine->losses[i].weight;
            else enemy += machine->losses[i].weight;
        }
        machine->lossCount = kept;
        report(machine->callLua, machine->callLuaCustom, "ownLoss = %g; enemyLoss = %g", own, enemy);
        if (own + enemy < machine->fightThreshold) changeState(machine, NORMAL);
        else if (enemy >= machine->advantageThreshold * own) changeState(machine, ADVANTAGE);
        else if (own >= machine->disadvantageThreshold * enemy) changeState(machine, DISADVANTAGE);
        else changeState(machine, FIGHT);
    }
    return stateNames[machine->state];
}

EXPORT bool isMuted(fsm* machine) { return machine->muted; }

static const char* findNumber(const char* json, const char* key, double* value)
{
    char quoted[64];
    const char* found;
    char* end;
    snprintf(quoted, sizeof quoted, "\"%s\"", key);
    found = strstr(json, quoted);
    if (found == NULL || (found = strchr(found + strlen(quoted), ':')) == NULL) return NULL;
    *value = strtod(found + 1, &end);
    return end == found + 1 ? NULL : end;
}

/*
 * Reads {"unitWeights":[[hash,weight],...],"interval":15,"fightThreshold":3,
 * "advantageThreshold":2.5,"disadvantageThreshold":2.5}. Returns NULL when taken, else the reason,
 * and then keeps the previous table.
 */
EXPORT const char* setWeightTable(fsm* machine, const char* json)
{
    double interval, fight, advantage, disadvantage, hash, weight;
    unitWeight* weights = NULL;
    size_t count = 0;
    const char* cursor = strstr(json, "\"unitWeights\"");
    char* end;
    if (cursor == NULL || (cursor = strchr(cursor, '[')) == NULL) return "no unitWeights";
    for (cursor++; ; )
    {
        while (*cursor == ' ' || *cursor == ',') cursor++;
        if (*cursor == ']') break;
        if (*cursor != '[') { free(weights); return "unitWeights: [hash,weight] expected"; }
        hash = strtod(cursor + 1, &end);
        if (*end != ',') { free(weights); return "unitWeights: hash expected"; }
        weight = strtod(end + 1, &end);
        if (*end != ']') { free(weights); return "unitWeights: weight expected"; }
        weights = realloc(weights, (count + 1) * sizeof(unitWeight));
        weights[count++] = (unitWeight){ (uint32_t)hash, weight };
        cursor = end + 1;
    }
    if (!findNumber(json, "interval", &interval) || !findNumber(json, "fightThreshold", &fight)
        || !findNumber(json, "advantageThreshold", &advantage) || !findNumber(json, "disadvantageThreshold", &disadvantage))
    {
        free(weights);
        return "interval and thresholds expected";
    }
    free(machine->weights);
    machine->weights = weights;
    machine->weightCount = count;
    machine->interval = interval;
    machine->fightThreshold = fight;
    machine->advantageThreshold = advantage;
    machine->disadvantageThreshold = disadvantage;
    LOG(machine, "FSM: %zu unit weights, interval %g s, thresholds fight %g advantage %g disadvantage %g", count, interval, fight, advantage, disadvantage);
    return NULL;
}
