/* Test firmware for the debug server's tests: QEMU mps2-an385 (Cortex-M3). Lines marked
   LINE_xxx are where tests break; find them with grep. */
#include "firmware.h"

int g_int = 42;
char g_char = 'A';
unsigned int g_unsigned = 3000000000u;
float g_float = 1.5f;
u32 g_u32 = 0x12345678;
int g_array[8] = {1, 2, 3, 4, 5, 6, 7, 8};
point_t g_points[3] = {{1, 2}, {3, 4}, {5, 6}};
struct config g_config = {7, "cfg", {10, 20}, {0x55, 3}};
int *g_int_ptr = &g_int;
int counter = 0;
int g_result;

static int s_main_static = 5;
static char s_main_name[8] = "main";
static struct node s_nodes[3] = {{100, &s_nodes[1]}, {200, &s_nodes[2]}, {300, 0}};

struct node *list_head = &s_nodes[0];

int c(int z)
{
    int c_local = z * 2; /* LINE_C_BODY */
    c_local = c_local + s_main_static;
    return c_local; /* LINE_C_RETURN */
}

int b(int y, char tag)
{
    int b_local = y + 1; /* LINE_B_BODY */
    int b_ret;
    b_ret = c(b_local); /* LINE_CALL_C */
    b_ret = b_ret + tag;
    return b_ret;
}

int a(int x)
{
    int a_local = x * 3; /* LINE_A_BODY */
    int a_ret;
    a_ret = b(a_local, g_char); /* LINE_CALL_B */
    a_ret = a_ret - 1; /* LINE_AFTER_B */
    return a_ret;
}

static int list_sum(void)
{
    int sum = 0;
    struct node *n = list_head;
    while (n != 0)
    {
        sum = sum + n->value;
        n = n->next;
    }
    return sum;
}

int main(void)
{
    int main_local = 0;
    int sum;
    sum = list_sum();
    s_main_name[0] = 'M';
    while (1)
    {
        counter++; /* LINE_COUNTER */
        main_local = a(counter); /* LINE_CALL_A */
        g_result = main_local + sum; /* LINE_AFTER_A */
        data_tick(counter);
    }
    return 0;
}
