/*
 * A plain stand-in for the game, not the game: a Windows program that holds an FNamePool and a
 * GUObjectArray in the UE5 layout with a team class and three teams, for the tool to find under
 * Wine. It prints its process id and the offsets of both globals from its module base, then each
 * change of a team's UnitLimit. Given N, it puts every team's UnitLimit back every N ms.
 * Build: x86_64-w64-mingw32-gcc -O2 -o StandInGame.exe StandInGame.c
 */
#include <windows.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { void *vtable; int32_t flags, index; void *cls; int32_t name, number; void *outer; } UObject;
typedef struct { UObject o; uint8_t pad[0x18]; void *super; void *pad2; void *children; } UClass;
typedef struct { int32_t name, number; } FFieldClass;
typedef struct { void *vtable; FFieldClass *cls; uint8_t pad[0x10]; void *next; int32_t name, number; uint8_t pad2[8]; int32_t arrayDim, elementSize; uint8_t pad3[0xC]; int32_t offset; } FProperty;
typedef struct { UObject o; int32_t teamIndex; uint8_t isPlayer, pad[3]; int32_t unitLimit, gold; } Team;
typedef struct { void *object; int32_t flags, cluster, serial, pad; } FUObjectItem;
typedef struct { uint8_t pad[0x10]; FUObjectItem **objects; void *preallocated; int32_t maxElements, numElements; } FUObjectArray;
typedef struct { uint8_t pad[0x10]; uint8_t *blocks[1]; } FNamePool;

FUObjectArray GUObjectArray;
FNamePool NamePool;
static _Alignas(2) uint8_t nameBlock[4096];
static int nameEnd;
static FUObjectItem chunk[16];
static FUObjectItem *chunks[1] = { chunk };
static UClass classClass, baseClass, teamClass;
static Team teams[4];
static FFieldClass intClass, boolClass;
static FProperty teamIndexProp, playerProp, unitLimitProp, goldProp;
static const int startLimits[3] = { 100, 120, 140 };

static int name(const char *text)
{
    int len = (int)strlen(text), index = nameEnd / 2;
    *(uint16_t *)(nameBlock + nameEnd) = (uint16_t)(len << 6);
    memcpy(nameBlock + nameEnd + 2, text, len);
    nameEnd += (2 + len + 1) & ~1;
    return index;
}

static void object(UObject *o, int flags, void *cls, const char *objectName, int number)
{
    int index = GUObjectArray.numElements++;
    o->flags = flags; o->index = index; o->cls = cls; o->name = name(objectName); o->number = number;
    chunk[index].object = o;
}

static void property(FProperty *p, FFieldClass *cls, const char *propertyName, int size, int offset, void *next)
{
    p->cls = cls; p->name = name(propertyName); p->arrayDim = 1; p->elementSize = size; p->offset = offset; p->next = next;
}

static void printChanges(int *last)
{
    for (int i = 0; i < 3; i++)
        if (teams[i].unitLimit != last[i]) {
            printf("ArmyTeam_%d UnitLimit %d -> %d\n", i, last[i], teams[i].unitLimit);
            last[i] = teams[i].unitLimit;
        }
}

int main(int argc, char **argv)
{
    int resetMs = argc > 1 ? atoi(argv[1]) : 0, last[3];
    setvbuf(stdout, NULL, _IONBF, 0);
    NamePool.blocks[0] = nameBlock;
    name("None");
    intClass.name = name("IntProperty");
    boolClass.name = name("BoolProperty");
    GUObjectArray.objects = chunks;
    GUObjectArray.maxElements = 16;
    object(&classClass.o, 0, &classClass, "Class", 0);
    object(&baseClass.o, 0, &classClass, "TeamBase", 0);
    object(&teamClass.o, 0, &classClass, "ArmyTeam", 0);
    teamClass.super = &baseClass;
    property(&teamIndexProp, &intClass, "TeamIndex", 4, offsetof(Team, teamIndex), NULL);
    baseClass.children = &teamIndexProp;
    property(&goldProp, &intClass, "Gold", 4, offsetof(Team, gold), NULL);
    property(&unitLimitProp, &intClass, "UnitLimit", 4, offsetof(Team, unitLimit), &goldProp);
    property(&playerProp, &boolClass, "bIsPlayerTeam", 1, offsetof(Team, isPlayer), &unitLimitProp);
    teamClass.children = &playerProp;
    object(&teams[3].o, 0x10, &teamClass, "Default__ArmyTeam", 0);
    for (int i = 0; i < 3; i++) {
        object(&teams[i].o, 0, &teamClass, "ArmyTeam", i + 1);
        teams[i].teamIndex = i; teams[i].isPlayer = i == 0; teams[i].gold = 1000 - 200 * i;
        last[i] = teams[i].unitLimit = startLimits[i];
    }

    char *base = (char *)GetModuleHandleA(NULL);
    printf("StandInGame pid %lu\n", GetCurrentProcessId());
    printf("gObjectsOffset 0x%llX\n", (unsigned long long)((char *)&GUObjectArray - base));
    printf("gNamesOffset 0x%llX\n", (unsigned long long)((char *)&NamePool - base));
    for (ULONGLONG nextPrint = 0, nextReset = GetTickCount64() + resetMs;; Sleep(10)) {
        ULONGLONG now = GetTickCount64();
        int reset = resetMs > 0 && now >= nextReset;
        if (reset || now >= nextPrint) { printChanges(last); nextPrint = now + 250; }
        if (!reset) continue;
        for (int i = 0; i < 3; i++) teams[i].unitLimit = startLimits[i];
        nextReset = now + resetMs;
        printChanges(last);
    }
}
