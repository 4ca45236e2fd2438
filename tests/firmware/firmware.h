/* Types shared by the test firmware's files. */
#ifndef FIRMWARE_H
#define FIRMWARE_H

typedef unsigned int u32;

typedef struct point
{
    int x;
    int y;
} point_t;

struct config
{
    int id;
    char name[8];
    point_t origin;
    struct
    {
        u32 flags;
        unsigned char level;
    } inner;
};

struct node
{
    int value;
    struct node *next;
};

void data_tick(int n);

#endif
